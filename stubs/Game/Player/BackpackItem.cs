// Stand-in for the game's BackpackItem, written from ForgeCore's callers.

namespace Player;

/// <summary>One slot's item in a player's backpack.</summary>
public class BackpackItem : Il2CppSystem.Object
{
    public BackpackItem(nint pointer) : base(pointer)
    {
    }

    public BackpackItem() : base(0)
    {
    }

    public string Name { get; set; }

    public uint ItemID { get; set; }

    public bool IsLoaded { get; set; }

    public Item Instance { get; set; }

    public Gear.GearIDRange GearIDRange { get; set; }

    public eInventoryItemStatus Status { get; set; }

    public bool IsDeployed { get; set; }
}
