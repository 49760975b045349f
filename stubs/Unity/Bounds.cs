// Stand-in for UnityEngine.Bounds (an axis-aligned box), written from ForgeCore's callers.
namespace UnityEngine;

public struct Bounds : IEquatable<Bounds>
{
    private Vector3 m_Center;
    private Vector3 m_Extents;

    public Bounds(Vector3 center, Vector3 size)
    {
        m_Center = center;
        m_Extents = size * 0.5f;
    }

    public Vector3 center { get => m_Center; set => m_Center = value; }

    /// <summary>
    /// Unlike Unity, where size, min and max can also be set, this stub only reads them, so change
    /// a box through center, extents or SetMinMax.
    /// </summary>
    public Vector3 size => m_Extents * 2f;

    public Vector3 extents { get => m_Extents; set => m_Extents = value; }

    public Vector3 min => m_Center - m_Extents;

    public Vector3 max => m_Center + m_Extents;

    public void SetMinMax(Vector3 min, Vector3 max)
    {
        m_Extents = (max - min) * 0.5f;
        m_Center = min + m_Extents;
    }

    public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

    public void Encapsulate(Bounds bounds)
    {
        Encapsulate(bounds.center - bounds.extents);
        Encapsulate(bounds.center + bounds.extents);
    }

    public bool Contains(Vector3 point)
    {
        Vector3 lo = min, hi = max;
        return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
    }

    public Vector3 ClosestPoint(Vector3 point) => Vector3.Max(min, Vector3.Min(max, point));

    public static bool operator ==(Bounds lhs, Bounds rhs) => lhs.center == rhs.center && lhs.extents == rhs.extents;
    public static bool operator !=(Bounds lhs, Bounds rhs) => !(lhs == rhs);

    public bool Equals(Bounds other) => center.Equals(other.center) && extents.Equals(other.extents);
    public override bool Equals(object other) => other is Bounds b && Equals(b);
    public override int GetHashCode() => HashCode.Combine(center, extents);
    public override string ToString() => $"Center: {center}, Extents: {extents}";
}
