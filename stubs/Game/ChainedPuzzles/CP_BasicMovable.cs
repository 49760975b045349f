// Stand-in for the game's CP_BasicMovable, written from ForgeCore's callers.

namespace ChainedPuzzles;

/// <summary>A scan that moves along a path.</summary>
public class CP_BasicMovable : UnityEngine.MonoBehaviour
{
    public CP_BasicMovable(nint pointer) : base(pointer)
    {
    }

    public CP_BasicMovable() : base(0)
    {
    }

    public SNetwork.SNet_StateReplicator<pMovableState, pMovableState> m_stateReplicator;

    public void OnStateChange(pMovableState oldState, pMovableState newState, bool isRecall) => m_stateReplicator.State = newState;
}
