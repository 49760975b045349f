// Stand-in for Unity's AI.NavMeshHit, written from ForgeCore's callers.
namespace UnityEngine.AI;

public struct NavMeshHit
{
    public Vector3 position { get; set; }

    public float distance { get; set; }
}
