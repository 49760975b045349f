// Stand-in for the game's eWeaponFireMode, written from ForgeCore's callers.

namespace GameData;

public enum eWeaponFireMode
{
    Semi,
    Burst,
    Auto,
    SemiBurst,
}
