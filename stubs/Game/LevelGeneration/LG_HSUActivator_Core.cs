// Stand-in for the game's LG_HSUActivator_Core, written from ForgeCore's callers.

namespace LevelGeneration;

/// <summary>A HSU activator.</summary>
public class LG_HSUActivator_Core : UnityEngine.MonoBehaviour
{
    public LG_HSUActivator_Core(nint pointer) : base(pointer)
    {
    }

    public LG_HSUActivator_Core() : base(0)
    {
    }

    public SNetwork.SNet_StateReplicator<pHSUActivatorState, pHSUActivatorState> m_stateReplicator;

    public void OnStateChange(pHSUActivatorState oldState, pHSUActivatorState newState, bool isRecall) => m_stateReplicator.State = newState;
}
