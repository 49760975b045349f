using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ForgeCore;

/// <summary>
/// A reusable hit buffer for ray and sphere casts: one buffer, grown on
/// demand, with the hits sorted nearest first.
/// </summary>
public sealed class SweepQuery
{
    private Il2CppStructArray<RaycastHit> _hits;
    private int _count;

    public SweepQuery(int capacity)
    {
        // Growth doubles the capacity, so a capacity of zero could never grow.
        if (capacity <= 0) throw new System.ArgumentOutOfRangeException(nameof(capacity), "A sweep holds at least one hit.");
        _hits = new Il2CppStructArray<RaycastHit>(capacity);
    }

    /// <summary>The hits of the last cast, nearest first.</summary>
    public int Count => _count;

    public RaycastHit this[int rank] => (uint)rank < (uint)_count
        ? _hits[rank] : throw new System.ArgumentOutOfRangeException(nameof(rank));

    /// <summary>
    /// Casts from start along direction for distance; radius 0 is the game's
    /// RaycastNonAlloc, greater is SphereCastNonAlloc with that radius. The
    /// cast is retried whole on a buffer twice as large for as long as it
    /// fills the buffer.
    /// </summary>
    /// <remarks>
    /// A sphere hit at distance zero starts inside a collider; its point is
    /// set to the collider's closest point to start, or to start itself for a
    /// non-convex MeshCollider. The hits are then sorted nearest first, in
    /// place; equal distances keep their order.
    /// </remarks>
    public int Cast(Vector3 start, float radius, Vector3 direction, float distance, int mask,
        QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
    {
        int count = Run(start, radius, direction, distance, mask, triggers);
        // A full buffer may have dropped hits, so the whole cast reruns. 8 hits in 8 slots gives
        // 16 slots and a second run, and the buffer never shrinks.
        while (count >= _hits.Length)
        {
            // checked throws OverflowException instead of wrapping to a negative length.
            _hits = new Il2CppStructArray<RaycastHit>(checked(_hits.Length * 2));
            count = Run(start, radius, direction, distance, mask, triggers);
        }
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = _hits[i];
            if (radius > 0f && hit.distance <= 0f && hit.collider != null)
            {
                hit.point = ClosestTo(hit.collider, start);
                _hits[i] = hit;
            }
        }
        // Insertion sort: distances 3, 1, 2 become 1, 2, 3. Only a strictly larger distance moves,
        // so equal distances keep their order.
        for (int i = 1; i < count; i++)
        {
            RaycastHit key = _hits[i];
            int j = i;
            while (j > 0 && _hits[j - 1].distance > key.distance)
            {
                _hits[j] = _hits[j - 1];
                j--;
            }
            _hits[j] = key;
        }
        // Count is published only after sorting, so the indexer never sees unsorted hits.
        _count = count;
        return count;
    }

    private static Vector3 ClosestTo(Collider collider, Vector3 start)
    {
        MeshCollider mesh = collider.TryCast<MeshCollider>();
        // ClosestPoint is used only for non-mesh colliders and convex mesh colliders.
        return mesh == null || mesh.convex ? collider.ClosestPoint(start) : start;
    }

    private int Run(Vector3 start, float radius, Vector3 direction, float distance, int mask, QueryTriggerInteraction triggers)
    {
        // A zero or negative radius makes a plain raycast.
        return radius > 0f
            ? Physics.SphereCastNonAlloc(start, radius, direction, _hits, distance, mask, triggers)
            : Physics.RaycastNonAlloc(start, direction, _hits, distance, mask, triggers);
    }
}
