// Stand-in for Unity's CapsuleCollider, written from ForgeCore's callers.
namespace UnityEngine;

public class CapsuleCollider : Collider
{
    public CapsuleCollider(nint pointer) : base(pointer)
    {
    }

    public CapsuleCollider() : base(0)
    {
    }

    public Vector3 center { get; set; }

    public float radius { get; set; } = 0.5f;

    public float height { get; set; } = 2f;

    /// <summary>The axis: 0 for x, 1 for y, 2 for z.</summary>
    public int direction { get; set; } = 1;

    /// <summary>The world ends of the capsule's inner segment and its world radius.</summary>
    private (Vector3 A, Vector3 B, float Radius) Shape()
    {
        var s = transform.lossyScale;
        float sx = Math.Abs(s.x), sy = Math.Abs(s.y), sz = Math.Abs(s.z);
        var (along, across) = direction switch
        {
            0 => (sx, Math.Max(sy, sz)),
            2 => (sz, Math.Max(sx, sy)),
            _ => (sy, Math.Max(sx, sz)),
        };
        var r = radius * across;
        var half = Math.Max(height * along / 2f - r, 0f) / Math.Max(along, 1e-6f);
        var axis = Vector3.zero;
        axis[direction] = half;
        return (transform.TransformPoint(center - axis), transform.TransformPoint(center + axis), r);
    }

    internal override Bounds WorldBounds()
    {
        var (a, b, r) = Shape();
        var result = new Bounds(a, Vector3.one * (2f * r));
        result.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
        return result;
    }

    internal override Vector3 Closest(Vector3 position)
    {
        var (a, b, r) = Shape();
        var axis = OnSegment(a, b, position);
        var offset = position - axis;
        return offset.magnitude <= r ? position : axis + offset.normalized * r;
    }

    /// <summary>The first contact with the capsule grown by the radius: its cylinder, else its nearer end sphere.</summary>
    internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        var (a, b, r) = Shape();
        if ((origin - OnSegment(a, b, origin)).magnitude <= r + radius)
        {
            if (radius <= 0f)
                return false;
            hit = StartInside(direction);
            return true;
        }
        var best = float.PositiveInfinity;
        var ba = b - a;
        var oa = origin - a;
        float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, direction), baoa = Vector3.Dot(ba, oa);
        float k = baba - bard * bard, R = r + radius;
        if (baba > 0f && k > 1e-9f)
        {
            var bq = baba * Vector3.Dot(direction, oa) - baoa * bard;
            var c = baba * Vector3.Dot(oa, oa) - baoa * baoa - R * R * baba;
            var h = bq * bq - k * c;
            if (h >= 0f)
            {
                var t = (-bq - (float)Math.Sqrt(h)) / k;
                var y = baoa + t * bard;
                if (t >= 0f && y > 0f && y < baba)
                    best = t;
            }
        }
        foreach (var end in new[] { a, b })
        {
            var oc = origin - end;
            var bs = Vector3.Dot(direction, oc);
            var h = bs * bs - (Vector3.Dot(oc, oc) - R * R);
            if (h < 0f)
                continue;
            var t = -bs - (float)Math.Sqrt(h);
            if (t >= 0f && t < best)
                best = t;
        }
        if (best > maxDistance)
            return false;
        var centre = origin + direction * best;
        var normal = (centre - OnSegment(a, b, centre)).normalized;
        hit = Hit(centre - normal * radius, normal, best);
        return true;
    }
}
