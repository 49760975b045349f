// Stand-in for the game's ItemDataBlock, written from ForgeCore's callers.

namespace GameData;

/// <summary>An item's data: which slot it goes in.</summary>
public class ItemDataBlock : GameDataBlockBase<ItemDataBlock>
{
    public ItemDataBlock(nint pointer) : base(pointer)
    {
    }

    public ItemDataBlock() : base(0)
    {
    }

    public Player.InventorySlot inventorySlot;

    public string publicName;
}
