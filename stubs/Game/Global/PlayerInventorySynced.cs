// Stand-in for the game's PlayerInventorySynced, written from ForgeCore's callers.

/// <summary>A replicated player's inventory.</summary>
public class PlayerInventorySynced : PlayerInventoryBase
{
    public PlayerInventorySynced(nint pointer) : base(pointer)
    {
    }

    public PlayerInventorySynced() : base(0)
    {
    }

    public bool IsEquiping { get; set; }

    public void FinishOngoingAction() => IsEquiping = false;

    public void PlaceAllBackpackItems()
    {
    }
}
