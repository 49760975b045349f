// Stand-in for the game's replicator of the checkpoint state, written from ForgeCore's callers.
/// <summary>Syncs the checkpoint's state.</summary>
public class CheckpointStateReplicator : Il2CppSystem.Object
{
    public CheckpointStateReplicator(nint pointer) : base(pointer) { }
    public CheckpointStateReplicator() : base(0) { }

    public pCheckpointState State;
}
