using System;
using HarmonyLib;
using AIGraph;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeCore;

// Static collider nodes: a game object on a given layer under a parent, and
// the colliders added to it.
public static class StaticColliders
{
    public static int Layer(string name)
    {
        // NameToLayer returns -1 for an unknown name, which would shift to a wrong mask and cannot
        // be used as a layer.
        var layer = UnityEngine.LayerMask.NameToLayer(name);
        if (layer < 0)
            throw new InvalidOperationException("static-collider-layer-missing: " + name);
        return layer;
    }

    /// <summary>
    /// This is true when the layer's bit is set in the game's navmesh generation mask, e.g. layer 3
    /// tests bit 8.
    /// </summary>
    public static bool Navigable(int layer) =>
        (global::LayerManager.MASK_UNITY_NAVMESH_GENERATION & (1 << layer)) != 0;

    public static UnityEngine.GameObject Node(
        UnityEngine.Transform parent, string name, int layer,
        UnityEngine.Vector3 position, UnityEngine.Quaternion rotation,
        UnityEngine.Vector3 scale)
    {
        var node = new UnityEngine.GameObject(name) { layer = layer };
        // Passing false keeps the values below as local to the parent rather than preserving the
        // world pose.
        node.transform.SetParent(parent, false);
        node.transform.localPosition = position;
        node.transform.localRotation = rotation;
        node.transform.localScale = scale;
        return node;
    }

    public static void Box(UnityEngine.GameObject node, UnityEngine.Vector3 center, UnityEngine.Vector3 size)
    {
        var box = node.AddComponent<UnityEngine.BoxCollider>();
        box.isTrigger = false;
        box.center = center;
        box.size = size;
    }

    public static void Sphere(UnityEngine.GameObject node, UnityEngine.Vector3 center, float radius)
    {
        var sphere = node.AddComponent<UnityEngine.SphereCollider>();
        sphere.isTrigger = false;
        sphere.center = center;
        sphere.radius = radius;
    }

    public static void Capsule(UnityEngine.GameObject node, UnityEngine.Vector3 center,
        float radius, float height, int direction)
    {
        var capsule = node.AddComponent<UnityEngine.CapsuleCollider>();
        capsule.isTrigger = false;
        capsule.center = center;
        capsule.radius = radius;
        capsule.height = height;
        capsule.direction = direction;
    }

    // Non-convex, with the given mesh shared.
    public static void MeshCollider(UnityEngine.GameObject node, UnityEngine.Mesh mesh)
    {
        var collider = node.AddComponent<UnityEngine.MeshCollider>();
        collider.isTrigger = false;
        collider.convex = false;
        collider.sharedMesh = mesh;
    }

    // A mesh from flat x, y, z coordinates and triangle indices. Malformed
    // input throws.
    public static UnityEngine.Mesh Mesh(
        string name, float[] positions, int[] indices)
    {
        // Integer division; the check below rejects any leftover, so every vertex has all three
        // coordinates.
        var vertices = positions.Length / 3;
        if (positions.Length == 0 || positions.Length % 3 != 0
            || indices.Length == 0 || indices.Length % 3 != 0)
        {
            throw new InvalidOperationException(
                "static-collider-mesh-invalid: " + name);
        }

        var points = new UnityEngine.Vector3[vertices];
        for (var i = 0; i < vertices; i++)
        {
            var x = positions[i * 3];
            var y = positions[i * 3 + 1];
            var z = positions[i * 3 + 2];
            // Non-finite coordinates are rejected.
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z))
                throw new InvalidOperationException(
                    "static-collider-mesh-invalid: " + name);
            points[i] = new UnityEngine.Vector3(x, y, z);
        }
        foreach (var index in indices)
        {
            // The unsigned comparison rejects negative indices and indices past the last vertex in
            // one test.
            if ((uint)index >= (uint)vertices)
            {
                throw new InvalidOperationException(
                    "static-collider-mesh-invalid: " + name);
            }
        }

        var mesh = new UnityEngine.Mesh { name = name };
        // 16-bit indices reach only 65535, so larger meshes need 32-bit indices or their triangles
        // would wrap.
        mesh.indexFormat = vertices > ushort.MaxValue
            ? UnityEngine.Rendering.IndexFormat.UInt32
            : UnityEngine.Rendering.IndexFormat.UInt16;
        mesh.vertices = new Il2CppStructArray<UnityEngine.Vector3>(points);
        mesh.triangles = new Il2CppStructArray<int>(indices);
        // The bounds are recalculated from the new vertices, so culling and physics use the mesh's
        // actual extent.
        mesh.RecalculateBounds();
        return mesh;
    }

    // The shared mesh of a node's mesh collider when its name and vertex
    // count match, or null.
    public static UnityEngine.Mesh ColliderMesh(
        UnityEngine.Transform node, string name, int vertices)
    {
        var collider = node.GetComponent<UnityEngine.MeshCollider>();
        if (collider == null)
            return null;
        return Matching(collider.sharedMesh, name, vertices);
    }

    static UnityEngine.Mesh Matching(
        UnityEngine.Mesh mesh, string name, int vertices)
    {
        // The vertex count guards against a mesh that shares the name but was built from other
        // data.
        if (mesh == null || mesh.name != name || mesh.vertexCount != vertices)
            return null;
        return mesh;
    }
}

/// The hits of one sweep, nearest first. The buffer grows whenever a sweep
/// fills it, so no hit is dropped.
public sealed class SweepQuery
{
    Il2CppStructArray<UnityEngine.RaycastHit> _hits;
    int _count;

    public SweepQuery(int capacity)
    {
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity), "A sweep holds at least one hit.");
        _hits = new Il2CppStructArray<UnityEngine.RaycastHit>(capacity);
    }

    public int Count => _count;

    public UnityEngine.RaycastHit this[int rank]
    {
        get
        {
            if ((uint)rank >= (uint)_count)
                throw new ArgumentOutOfRangeException(nameof(rank));
            return _hits[rank];
        }
    }

    /// A non-allocating sweep with the caller's mask and triggers: a ray for
    /// a radius of zero or less, a sphere otherwise.
    public int Cast(UnityEngine.Vector3 start, float radius, UnityEngine.Vector3 direction,
        float distance, int mask, UnityEngine.QueryTriggerInteraction triggers =
            UnityEngine.QueryTriggerInteraction.UseGlobal)
    {
        // A sweep that fills the buffer runs again with twice the room.
        var count = Run(start, radius, direction, distance, mask, triggers);
        // A full buffer may have cut off hits, so only a count below the length proves the sweep
        // was complete. The checked doubling throws on overflow instead of wrapping to a negative
        // size.
        while (count >= _hits.Length)
        {
            _hits = new Il2CppStructArray<UnityEngine.RaycastHit>(
                checked(_hits.Length * 2));
            count = Run(start, radius, direction, distance, mask, triggers);
        }

        for (var i = 0; i < count; i++)
        {
            var hit = _hits[i];
            // A sphere that starts inside a collider reports it at zero
            // distance without a usable point; the collider's closest point
            // to the start stands in for it.
            if (radius > 0 && hit.distance <= 0 && hit.collider != null)
            {
                hit.point = ClosestTo(hit.collider, start);
                _hits[i] = hit;
            }
        }

        // Sorted by distance, nearest first.
        for (var i = 1; i < count; i++)
        {
            var key = _hits[i];
            var k = i;
            while (k > 0 && _hits[k - 1].distance > key.distance)
            {
                _hits[k] = _hits[k - 1];
                k--;
            }
            _hits[k] = key;
        }

        _count = count;
        return count;
    }

    // A non-convex mesh collider has no closest point query, so the start
    // stands in for it. Any other collider returns its closest point.
    static UnityEngine.Vector3 ClosestTo(UnityEngine.Collider collider, UnityEngine.Vector3 start)
    {
        // ClosestPoint supports only convex mesh colliders, so a non-convex mesh falls back to the
        // start.
        var mesh = collider.TryCast<UnityEngine.MeshCollider>();
        if (mesh != null && !mesh.convex)
            return start;
        return collider.ClosestPoint(start);
    }

    int Run(UnityEngine.Vector3 start, float radius, UnityEngine.Vector3 direction,
        float distance, int mask, UnityEngine.QueryTriggerInteraction triggers) =>
        radius > 0
            ? UnityEngine.Physics.SphereCastNonAlloc(
                start, radius, direction, _hits, distance, mask, triggers)
            : UnityEngine.Physics.RaycastNonAlloc(
                start, direction, _hits, distance, mask, triggers);
}
