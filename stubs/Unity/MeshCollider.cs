// Stand-in for Unity's MeshCollider, written from ForgeCore's callers: its shape is approximated by its mesh's
// bounds.
namespace UnityEngine;

public class MeshCollider : Collider
{
    public MeshCollider(nint pointer) : base(pointer)
    {
    }

    public MeshCollider() : base(0)
    {
    }

    public Mesh sharedMesh { get; set; }

    /// <summary>
    /// The convex flag is only stored in this stub, unlike Unity, where it changes the collider's
    /// shape and is needed for ClosestPoint on a mesh collider.
    /// </summary>
    public bool convex { get; set; }

    private Bounds Local => sharedMesh != null ? sharedMesh.bounds : default;

    internal override Bounds WorldBounds() => Renderer.Transformed(Local, transform.localToWorldMatrix);

    internal override Vector3 Closest(Vector3 position)
    {
        var local = transform.InverseTransformPoint(position);
        Bounds box = Local;
        return transform.TransformPoint(box.ClosestPoint(local));
    }

    internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit) =>
        CastLocalBox(Local.min, Local.max, origin, direction, radius, maxDistance, out hit);
}
