// Stand-in for the game's ItemReplicator, written from ForgeCore's callers.

/// <summary>The replicator of one spawned item.</summary>
public class ItemReplicator : Il2CppSystem.Object
{
    public ItemReplicator(nint pointer) : base(pointer)
    {
    }

    public ItemReplicator() : base(0)
    {
    }
}
