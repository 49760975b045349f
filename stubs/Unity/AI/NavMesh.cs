// Stand-in for Unity's AI.NavMesh, written from ForgeCore's callers. It answers from the walkable areas that the game's
// navmesh holds (Areas, which the start or a test fills, as Physics answers from the colliders that were added): each
// a box whose floor is its bottom face and whose walls are its sides. Areas that overlap are joined: a path runs
// straight within an area and through the middle of each overlap from one area to the next.
namespace UnityEngine.AI;

public static class NavMesh
{
    public const int AllAreas = -1;

    /// <summary>The walkable areas.</summary>
    public static readonly List<Bounds> Areas = new();

    /// <summary>The nearest point on an area's floor, within reach of the source.</summary>
    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = new NavMeshHit { distance = float.PositiveInfinity };
        foreach (var area in Areas)
        {
            var point = Floor(area, area.ClosestPoint(sourcePosition));
            var distance = Vector3.Distance(point, sourcePosition);
            if (distance <= maxDistance && distance < hit.distance)
                hit = new NavMeshHit { position = point, distance = distance };
        }
        return hit.distance <= maxDistance;
    }

    /// <summary>How far the source is from the nearest wall of the area it stands in (the roomiest, where areas
    /// overlap); false off every area.</summary>
    public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
    {
        hit = new NavMeshHit { position = sourcePosition, distance = -1f };
        foreach (var area in Areas)
            if (area.Contains(sourcePosition))
                hit.distance = Math.Max(hit.distance, Math.Min(Math.Min(sourcePosition.x - area.min.x, area.max.x - sourcePosition.x),
                    Math.Min(sourcePosition.z - area.min.z, area.max.z - sourcePosition.z)));
        return hit.distance >= 0f;
    }

    /// <summary>A path from an area holding the source, over joined areas, to one holding the target; false and an
    /// invalid path when none reaches it.</summary>
    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
    {
        // Breadth first: each area reached keeps the area it was reached from.
        var from = new Dictionary<int, int>();
        var queue = new Queue<int>();
        for (var i = 0; i < Areas.Count; i++)
            if (Areas[i].Contains(sourcePosition))
            {
                from[i] = -1;
                queue.Enqueue(i);
            }
        while (queue.Count > 0)
        {
            var at = queue.Dequeue();
            if (Areas[at].Contains(targetPosition))
            {
                var corners = new List<Vector3> { targetPosition };
                for (var i = at; from[i] >= 0; i = from[i])
                {
                    var overlap = Overlap(Areas[i], Areas[from[i]]);
                    corners.Insert(0, Floor(overlap, overlap.center));
                }
                corners.Insert(0, sourcePosition);
                path.Set(corners.ToArray(), NavMeshPathStatus.PathComplete);
                return true;
            }
            for (var next = 0; next < Areas.Count; next++)
                if (!from.ContainsKey(next) && Overlap(Areas[at], Areas[next]) is var overlap
                    && Math.Min(overlap.size.x, Math.Min(overlap.size.y, overlap.size.z)) >= 0f)
                {
                    from[next] = at;
                    queue.Enqueue(next);
                }
        }
        path.Set(new Vector3[0], NavMeshPathStatus.PathInvalid);
        return false;
    }

    private static Vector3 Floor(Bounds area, Vector3 point) => new(point.x, area.min.y, point.z);

    /// <summary>Where two areas overlap; a negative size on some axis where they don't meet.</summary>
    private static Bounds Overlap(Bounds a, Bounds b)
    {
        var overlap = new Bounds();
        overlap.SetMinMax(Vector3.Max(a.min, b.min), Vector3.Min(a.max, b.max));
        return overlap;
    }
}
