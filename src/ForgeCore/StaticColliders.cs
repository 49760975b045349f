using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ForgeCore;

/// <summary>
/// Collider authoring for static level parts built from raw meshes at build
/// time. The helpers validate loudly on invalid input rather than producing a
/// broken collider silently.
/// </summary>
public static class StaticColliders
{
    /// <summary>Layer index by name; a missing layer throws.</summary>
    public static int Layer(string name)
    {
        int index = LayerMask.NameToLayer(name);
        // NameToLayer returns −1 for an unknown name; throwing keeps −1 from becoming the node's
        // layer.
        if (index < 0) throw new System.InvalidOperationException($"static-collider-layer-missing: {name}");
        return index;
    }

    /// <summary>True when the layer's meshes enter the NavMesh.</summary>
    public static bool Navigable(int layer) =>
        (LayerManager.MASK_UNITY_NAVMESH_GENERATION & (1 << layer)) != 0;

    /// <summary>
    /// A collider node: its own GameObject, parented by the owner, on the
    /// given layer. Position, rotation and scale are local.
    /// </summary>
    public static GameObject Node(Transform parent, string name, int layer, Vector3 position, Quaternion rotation, Vector3 scale)
    {
        var node = new GameObject(name) { layer = layer };
        // The world pose is not kept, so the local values below are taken relative to the parent.
        node.transform.SetParent(parent, worldPositionStays: false);
        node.transform.localPosition = position;
        node.transform.localRotation = rotation;
        node.transform.localScale = scale;
        return node;
    }

    /// <summary>A static (non-trigger) box collider with a local center and size.</summary>
    public static void Box(GameObject node, Vector3 center, Vector3 size)
    {
        var collider = node.AddComponent<BoxCollider>();
        collider.isTrigger = false;
        collider.center = center;
        collider.size = size;
    }

    /// <summary>A static sphere collider with a local center and radius.</summary>
    public static void Sphere(GameObject node, Vector3 center, float radius)
    {
        var collider = node.AddComponent<SphereCollider>();
        collider.isTrigger = false;
        collider.center = center;
        collider.radius = radius;
    }

    /// <summary>A static capsule collider; a direction of 0 x, 1 y, 2 z (the component axis).</summary>
    public static void Capsule(GameObject node, Vector3 center, float radius, float height, int direction)
    {
        var collider = node.AddComponent<CapsuleCollider>();
        collider.isTrigger = false;
        collider.center = center;
        collider.radius = radius;
        collider.height = height;
        collider.direction = direction;
    }

    /// <summary>
    /// A static, non-convex, non-trigger mesh collider on the given mesh.
    /// </summary>
    public static void MeshCollider(GameObject node, Mesh mesh)
    {
        MeshCollider collider = node.AddComponent<MeshCollider>();
        collider.isTrigger = false;
        // For overlaps with a non-convex mesh, SweepQuery.ClosestTo uses the cast start instead of
        // ClosestPoint.
        collider.convex = false;
        collider.sharedMesh = mesh;
    }

    /// <summary>
    /// A collider mesh from interleaved position coordinates and triangle
    /// indices: validated, named, 16-bit indices while the part is small.
    /// Invalid input throws.
    /// </summary>
    public static Mesh Mesh(string name, float[] positions, int[] indices)
    {
        // Three floats make one vertex, so 9 floats give 3 vertices. A length not divisible by 3
        // is rejected below.
        int count = positions.Length / 3;
        if (positions.Length == 0 || positions.Length % 3 != 0 || indices.Length == 0 ||
            indices.Length % 3 != 0)
            throw new System.InvalidOperationException($"static-collider-mesh-invalid: {name}");
        var vertices = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            float x = positions[i * 3], y = positions[i * 3 + 1], z = positions[i * 3 + 2];
            // A NaN or infinite coordinate rejects the whole mesh.
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z))
                throw new System.InvalidOperationException($"static-collider-mesh-invalid: {name}");
            vertices[i] = new Vector3 { x = x, y = y, z = z };
        }
        // The uint cast also rejects negative indices: −1 becomes 4,294,967,295, which is never
        // below count.
        foreach (int index in indices)
            if ((uint)index >= (uint)count)
                throw new System.InvalidOperationException($"static-collider-mesh-invalid: {name}");
        var built = new Mesh();
        built.name = name;
        // 65,535 vertices stay 16-bit and 65,536 switch to 32-bit. The format is set before
        // vertices and triangles are assigned.
        built.indexFormat = count > ushort.MaxValue ? UnityEngine.Rendering.IndexFormat.UInt32
                          : UnityEngine.Rendering.IndexFormat.UInt16;
        built.vertices = new Il2CppStructArray<Vector3>(vertices);
        built.triangles = new Il2CppStructArray<int>(indices);
        built.RecalculateBounds();
        return built;
    }

    /// <summary>
    /// The mesh of a node's MeshCollider when it carries the given name and
    /// vertex count, else null.
    /// </summary>
    public static Mesh ColliderMesh(Transform node, string name, int vertices)
    {
        // A missing MeshCollider, a missing mesh, or a mesh with another name or vertex count all
        // give null.
        MeshCollider collider = node.GetComponent<MeshCollider>();
        return collider == null ? null : Matching(collider.sharedMesh, name, vertices);
    }

    private static Mesh Matching(Mesh mesh, string name, int vertices) =>
        mesh != null && mesh.name == name && mesh.vertexCount == vertices ? mesh : null;
}
