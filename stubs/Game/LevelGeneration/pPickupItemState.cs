// Stand-in for the game's pPickupItemState, written from ForgeCore's callers.
namespace LevelGeneration;

/// <summary>A pickup item's synced state.</summary>
public struct pPickupItemState
{
    public ePickupItemStatus status;

    public pPickupPlacement placement;
}
