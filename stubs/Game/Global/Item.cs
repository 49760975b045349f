// Stand-in for the game's Item, written from ForgeCore's callers.

/// <summary>An item of the game: gear, a pickup, a carried object.</summary>
public class Item : UnityEngine.MonoBehaviour
{
    public Item(nint pointer) : base(pointer)
    {
    }

    public Item() : base(0)
    {
    }

    public pItemData pItemData;

    public pItemData Get_pItemData() => pItemData;

    public string PublicName { get; set; } = "";
    public GameData.ItemDataBlock ItemDataBlock { get; set; }
    /// <summary>Where the item's model hangs, when it has a holder of its own.</summary>
    public UnityEngine.Transform m_itemModelHolder;
    /// <summary>The model the item was built from.</summary>
    public ItemModel BaseModel { get; set; }
}
