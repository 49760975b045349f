// Stand-in for the game's CP_Cluster_Core, written from ForgeCore's callers.

namespace ChainedPuzzles;

/// <summary>A cluster of scans.</summary>
public class CP_Cluster_Core : UnityEngine.MonoBehaviour
{
    public CP_Cluster_Core(nint pointer) : base(pointer)
    {
    }

    public CP_Cluster_Core() : base(0)
    {
    }

    public Il2CppSystem.Object m_sync;

    public iChainedPuzzleHolopathSpline m_spline;

    public Il2CppSystem.Object[] m_childCores;

    public Il2CppSystem.Action<int> OnPuzzleDone;


    public void OnSyncStateChange(eClusterStatus status, float progress, bool isRecall)
    {
    }
}
