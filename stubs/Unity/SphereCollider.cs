// Stand-in for Unity's SphereCollider, written from ForgeCore's callers.
namespace UnityEngine;

public class SphereCollider : Collider
{
    public SphereCollider(nint pointer) : base(pointer)
    {
    }

    public SphereCollider() : base(0)
    {
    }

    public Vector3 center { get; set; }

    public float radius { get; set; } = 0.5f;

    private Vector3 Centre => transform.TransformPoint(center);

    /// <summary>The radius scaled by the largest axis of the scale, as in Unity.</summary>
    private float Radius
    {
        get
        {
            var s = transform.lossyScale;
            return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }
    }

    internal override Bounds WorldBounds() => new(Centre, Vector3.one * (2f * Radius));

    internal override Vector3 Closest(Vector3 position)
    {
        var offset = position - Centre;
        return offset.magnitude <= Radius ? position : Centre + offset.normalized * Radius;
    }

    internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit) =>
        CastSphere(Centre, Radius, origin, direction, radius, maxDistance, out hit);
}
