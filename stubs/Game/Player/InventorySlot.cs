// Stand-in for the game's InventorySlot, written from ForgeCore's callers.

namespace Player;

public enum InventorySlot : byte
{
    None,
    GearStandard,
    GearSpecial,
    GearMelee,
    GearClass,
    ResourcePack,
    Consumable,
    InLevelCarry,
    HackingTool,

    ConsumableHeavy,
    Pickup,
    InPocket,
}
