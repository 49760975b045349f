// Stand-in for the game's pCheckpointState, written from ForgeCore's callers.
/// <summary>The checkpoint's synced state.</summary>
public struct pCheckpointState
{
    public bool isReloadingCheckpoint;
}
