// Stand-in for Unity's Physics, written from ForgeCore's callers: every query answers from the live, enabled
// colliders on active objects, by their shapes and transforms. Triggers count unless the query ignores them.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public static class Physics
{
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
        Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

    /// <summary>The nearest hit.</summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction) =>
        Nearest(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Nearest(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

    /// <summary>Every hit along the ray, up to the array's length, in the order the colliders were made (Unity
    /// doesn't sort them either).</summary>
    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results,
        float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Fill(All(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), results);

    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, Il2CppStructArray<RaycastHit> results,
        float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Fill(All(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), results);

    /// <summary>True when a collider lies between the two points.</summary>
    public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var line = end - start;
        return Nearest(start, line.normalized, 0f, line.magnitude, layerMask, queryTriggerInteraction, out _);
    }

    /// <summary>The colliders that touch the sphere, up to the array's length.</summary>
    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Il2CppReferenceArray<Collider> results,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var count = 0;
        foreach (var collider in Colliders(layerMask, queryTriggerInteraction))
        {
            if (count >= results.Length)
                break;
            if ((collider.ClosestPoint(position) - position).magnitude <= radius)
                results[count++] = collider;
        }
        return count;
    }

    /// <summary>True when a collider touches the capsule around the segment start-end.</summary>
    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        foreach (var collider in Colliders(layerMask, queryTriggerInteraction))
        {
            // The segment point nearest the collider, found by stepping from the collider's closest point back and forth.
            var onSegment = Collider.OnSegment(start, end, collider.ClosestPoint(start));
            for (var i = 0; i < 4; i++)
                onSegment = Collider.OnSegment(start, end, collider.ClosestPoint(onSegment));
            if ((collider.ClosestPoint(onSegment) - onSegment).magnitude <= radius)
                return true;
        }
        return false;
    }

    /// <summary>The ray test the engine's PhysicsScene answers (what the internal call runs).</summary>
    internal static bool RaycastTest(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction) =>
        Nearest(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out _);

    /// <summary>The live collider with this instance id, or null.</summary>
    internal static Collider ColliderOf(int instanceId)
    {
        if (instanceId == 0)
            return null;
        foreach (var o in Object.LiveObjects())
            if (o is Collider collider && collider.GetInstanceID() == instanceId)
                return collider;
        return null;
    }

    private static bool Nearest(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask,
        QueryTriggerInteraction triggers, out RaycastHit hitInfo)
    {
        hitInfo = default;
        var found = false;
        foreach (var hit in All(origin, direction, radius, maxDistance, layerMask, triggers))
            if (!found || hit.distance < hitInfo.distance)
            {
                hitInfo = hit;
                found = true;
            }
        return found;
    }

    private static List<RaycastHit> All(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask,
        QueryTriggerInteraction triggers)
    {
        var hits = new List<RaycastHit>();
        var unit = direction.normalized;
        if (unit == Vector3.zero)
            return hits;
        foreach (var collider in Colliders(layerMask, triggers))
            if (collider.Cast(origin, unit, radius, maxDistance, out var hit))
                hits.Add(hit);
        return hits;
    }

    private static int Fill(List<RaycastHit> hits, Il2CppStructArray<RaycastHit> results)
    {
        var count = Math.Min(hits.Count, results.Length);
        for (var i = 0; i < count; i++)
            results[i] = hits[i];
        return count;
    }

    private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
    {
        foreach (var o in Object.LiveObjects())
            if (o is Collider { enabled: true, gameObject: { activeInHierarchy: true } } collider
                && (layerMask & (1 << collider.gameObject.layer)) != 0
                && !(collider.isTrigger && triggers == QueryTriggerInteraction.Ignore))
                yield return collider;
    }
}
