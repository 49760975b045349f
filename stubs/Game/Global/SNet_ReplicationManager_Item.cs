// Stand-in for the game's SNet_ReplicationManager_Item, written from ForgeCore's callers.

/// <summary>The item replication manager's network side.</summary>
public class SNet_ReplicationManager_Item : Il2CppSystem.Object
{
    public SNet_ReplicationManager_Item(nint pointer) : base(pointer)
    {
    }

    public SNet_ReplicationManager_Item() : base(0)
    {
    }

    public ItemReplicator m_internalSpawnCallbackReturnReplicator;
}
