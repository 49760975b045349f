// Stand-in for the game's pItemSpawnData, written from ForgeCore's callers.

/// <summary>A spawned item's replicated data.</summary>
public struct pItemSpawnData
{
    public ItemMode mode;
}
