// Stand-in for Unity's Collider, written from ForgeCore's callers: each kind answers ray, sphere and point tests
// from its shape and its transform, so Physics can answer from the colliders that were added.
namespace UnityEngine;

public class Collider : Component
{
    public Collider(nint pointer) : base(pointer)
    {
    }

    public Collider() : base(0)
    {
    }

    public bool enabled { get; set; } = true;

    public bool isTrigger { get; set; }

    /// <summary>The world box around the shape.</summary>
    public Bounds bounds => WorldBounds();

    /// <summary>The nearest point of the shape (the point itself when inside).</summary>
    public Vector3 ClosestPoint(Vector3 position) => Closest(position);

    internal virtual Bounds WorldBounds() => new(transform.position, Vector3.zero);

    internal virtual Vector3 Closest(Vector3 position) => transform.position;

    /// <summary>
    /// The first contact of a sphere of the given radius (0 for a ray) moving from origin along the unit direction,
    /// within maxDistance. A start inside the shape is a hit at distance 0 for a sphere, and no hit for a ray.
    /// </summary>
    internal virtual bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        return false;
    }

    /// <summary>A hit at distance 0, as Unity reports a sweep that starts inside a collider.</summary>
    internal RaycastHit StartInside(Vector3 direction) =>
        new() { m_Collider = GetInstanceID(), point = Vector3.zero, normal = -direction, distance = 0f };

    internal RaycastHit Hit(Vector3 point, Vector3 normal, float distance) =>
        new() { m_Collider = GetInstanceID(), point = point, normal = normal, distance = distance };

    /// <summary>
    /// The entry of a ray into an axis-aligned box in the collider's local space, the box grown by the radius
    /// (in world units). The local ray is the world ray moved by the inverse matrix, so distances stay world ones.
    /// </summary>
    internal bool CastLocalBox(Vector3 min, Vector3 max, Vector3 origin, Vector3 direction, float radius,
        float maxDistance, out RaycastHit hit)
    {
        hit = default;
        var world = transform.localToWorldMatrix;
        var local = world.inverse;
        var o = local.MultiplyPoint3x4(origin);
        var d = local.MultiplyVector(direction);
        var scale = transform.lossyScale;
        var grow = new Vector3(radius / Math.Max(Math.Abs(scale.x), 1e-6f), radius / Math.Max(Math.Abs(scale.y), 1e-6f),
            radius / Math.Max(Math.Abs(scale.z), 1e-6f));
        min -= grow;
        max += grow;
        float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
        var axis = -1;
        for (var i = 0; i < 3; i++)
        {
            if (Math.Abs(d[i]) < 1e-12f)
            {
                if (o[i] < min[i] || o[i] > max[i])
                    return false;
                continue;
            }
            float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
            if (t1 > t2)
                (t1, t2) = (t2, t1);
            if (t1 > enter)
            {
                enter = t1;
                axis = i;
            }
            exit = Math.Min(exit, t2);
        }
        if (enter > exit || exit < 0f || enter > maxDistance)
            return false;
        if (enter < 0f)
        {
            if (radius <= 0f)
                return false;
            hit = StartInside(direction);
            return true;
        }
        // The local face normal moved by the inverse transpose: the axis's row of the inverse matrix.
        var normal = (new Vector3(local[axis, 0], local[axis, 1], local[axis, 2]) * (d[axis] > 0 ? -1f : 1f)).normalized;
        hit = Hit(origin + direction * enter - normal * radius, normal, enter);
        return true;
    }

    /// <summary>The entry of a ray into a world-space sphere.</summary>
    internal bool CastSphere(Vector3 centre, float sphereRadius, Vector3 origin, Vector3 direction, float radius,
        float maxDistance, out RaycastHit hit)
    {
        hit = default;
        var r = sphereRadius + radius;
        var oc = origin - centre;
        var b = Vector3.Dot(oc, direction);
        var c = Vector3.Dot(oc, oc) - r * r;
        if (c <= 0f)
        {
            if (radius <= 0f)
                return false;
            hit = StartInside(direction);
            return true;
        }
        var h = b * b - c;
        if (h < 0f)
            return false;
        var t = -b - (float)Math.Sqrt(h);
        if (t < 0f || t > maxDistance)
            return false;
        var normal = (origin + direction * t - centre).normalized;
        hit = Hit(centre + normal * sphereRadius, normal, t);
        return true;
    }

    /// <summary>The point of the segment a-b nearest p.</summary>
    internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        var ab = b - a;
        var length = Vector3.Dot(ab, ab);
        return length <= 0f ? a : a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / length, 0f, 1f);
    }
}
