// Stand-in for the game's HeavyFogRepellerGlobalState, written from ForgeCore's callers.

/// <summary>A fog turbine's shared state.</summary>
public class HeavyFogRepellerGlobalState : UnityEngine.MonoBehaviour
{
    public HeavyFogRepellerGlobalState(nint pointer) : base(pointer)
    {
    }

    public HeavyFogRepellerGlobalState() : base(0)
    {
    }

    public SNetwork.SNet_StateReplicator<pCarryItemWithGlobalState, pCarryItemWithGlobalState> m_stateReplicator;

    public void OnStateChange(pCarryItemWithGlobalState oldState, pCarryItemWithGlobalState newState, bool isRecall) => m_stateReplicator.State = newState;
}
