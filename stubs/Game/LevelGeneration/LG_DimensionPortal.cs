// Stand-in for the game's LG_DimensionPortal, written from ForgeCore's callers.

namespace LevelGeneration;

/// <summary>A portal to another dimension.</summary>
public class LG_DimensionPortal : UnityEngine.MonoBehaviour
{
    public LG_DimensionPortal(nint pointer) : base(pointer)
    {
    }

    public LG_DimensionPortal() : base(0)
    {
    }

    public SNetwork.SNet_StateReplicator<pDimensionPortalState, pDimensionPortalState> m_stateReplicator;

    public void OnStateChange(pDimensionPortalState oldState, pDimensionPortalState newState, bool isRecall) => m_stateReplicator.State = newState;
}
