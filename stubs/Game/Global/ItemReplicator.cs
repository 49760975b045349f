// Stand-in for the game's ItemReplicator, written from ForgeCore's callers.

/// <summary>The replicator of one spawned item; it is one of the game's replicators.</summary>
public class ItemReplicator : SNetwork.IReplicator
{
    public ItemReplicator(nint pointer) : base(pointer)
    {
    }

    public ItemReplicator() : base(0)
    {
    }
}
