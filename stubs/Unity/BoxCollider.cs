// Stand-in for Unity's BoxCollider, written from ForgeCore's callers.
namespace UnityEngine;

public class BoxCollider : Collider
{
    public BoxCollider(nint pointer) : base(pointer)
    {
    }

    public BoxCollider() : base(0)
    {
    }

    public Vector3 center { get; set; }

    public Vector3 size { get; set; } = Vector3.one;

    internal override Bounds WorldBounds() => Renderer.Transformed(new Bounds(center, size), transform.localToWorldMatrix);

    internal override Vector3 Closest(Vector3 position)
    {
        var local = transform.InverseTransformPoint(position);
        var half = size / 2f;
        var min = center - half;
        var max = center + half;
        return transform.TransformPoint(new Vector3(Math.Clamp(local.x, min.x, max.x), Math.Clamp(local.y, min.y, max.y),
            Math.Clamp(local.z, min.z, max.z)));
    }

    /// <summary>
    /// Sphere casts test a box grown by the radius on every side, so near edges and corners they
    /// can report contact sooner than Unity's exact sweep.
    /// </summary>
    internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit) =>
        CastLocalBox(center - size / 2f, center + size / 2f, origin, direction, radius, maxDistance, out hit);
}
