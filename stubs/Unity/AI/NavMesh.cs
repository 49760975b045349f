// Stand-in for Unity's AI.NavMesh, written from ForgeCore's callers. It answers plainly, as if every point were
// walkable with no edges: a sample is the point itself, a path runs straight, and no edge is ever found.
namespace UnityEngine.AI;

public static class NavMesh
{
    public const int AllAreas = -1;

    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = new NavMeshHit { position = sourcePosition, distance = 0f };
        return true;
    }

    public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
    {
        hit = new NavMeshHit { position = sourcePosition, distance = float.PositiveInfinity };
        return false;
    }

    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
    {
        path.Set(new[] { sourcePosition, targetPosition }, NavMeshPathStatus.PathComplete);
        return true;
    }
}
