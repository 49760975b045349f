// Stand-in for the game's SyncedNavMarkerWrapper (a marker whose state the session shares), written from ForgeCore's callers.
using SNetwork;

public class SyncedNavMarkerWrapper : Il2CppSystem.Object
{
    public SyncedNavMarkerWrapper(nint pointer) : base(pointer) { }
    public SyncedNavMarkerWrapper() : base(0) { }

    public SNet_StateReplicator<pNavMarkerState, pNavMarkerInteraction> m_stateReplicator;
}
