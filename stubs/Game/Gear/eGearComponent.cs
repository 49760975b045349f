// Stand-in for the game's eGearComponent, written from ForgeCore's callers.

namespace Gear;

public enum eGearComponent
{
    BaseItem,
    Category,
    FireMode,
    MuzzleFlash,
}
