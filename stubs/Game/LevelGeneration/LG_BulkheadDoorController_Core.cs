// Stand-in for the game's LG_BulkheadDoorController_Core, written from ForgeCore's callers.

namespace LevelGeneration;

/// <summary>A bulkhead door controller.</summary>
public class LG_BulkheadDoorController_Core : UnityEngine.MonoBehaviour
{
    public LG_BulkheadDoorController_Core(nint pointer) : base(pointer)
    {
    }

    public LG_BulkheadDoorController_Core() : base(0)
    {
    }

    public SNetwork.SNet_StateReplicator<pBulkheadDCState, pBulkheadDCState> m_stateReplicator;

    public void OnStateChange(pBulkheadDCState oldState, pBulkheadDCState newState, bool isRecall) => m_stateReplicator.State = newState;
}
