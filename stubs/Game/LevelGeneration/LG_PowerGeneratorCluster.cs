// Stand-in for the game's LG_PowerGeneratorCluster, written from ForgeCore's callers.

namespace LevelGeneration;

/// <summary>A cluster of generators.</summary>
public class LG_PowerGeneratorCluster : UnityEngine.MonoBehaviour
{
    public LG_PowerGeneratorCluster(nint pointer) : base(pointer)
    {
    }

    public LG_PowerGeneratorCluster() : base(0)
    {
    }

    public SNetwork.SNet_StateReplicator<pPowerGeneratorClusterState, pPowerGeneratorClusterState> m_stateReplicator;

    public void OnStateChange(pPowerGeneratorClusterState oldState, pPowerGeneratorClusterState newState, bool isRecall) => m_stateReplicator.State = newState;
}
