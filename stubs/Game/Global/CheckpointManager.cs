// Stand-in for the game's CheckpointManager, written from ForgeCore's callers.
/// <summary>The level's checkpoint.</summary>
public class CheckpointManager : Il2CppSystem.Object
{
    public CheckpointManager(nint pointer) : base(pointer) { }
    public CheckpointManager() : base(0) { }

    public static CheckpointManager Current;

    /// <summary>The checkpoint's synced state.</summary>
    public CheckpointStateReplicator m_stateReplicator;

    public static CheckpointUsageType CheckpointUsage;

    public enum CheckpointUsageType
    {
        NoCheckpoint,
        Checkpoint,
    }
}
