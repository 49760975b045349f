// Stand-in for UnityEngine.Rect, written from ForgeCore's callers.
namespace UnityEngine;

public struct Rect : IEquatable<Rect>
{
    public float m_XMin;
    public float m_YMin;
    public float m_Width;
    public float m_Height;

    public Rect(float x, float y, float width, float height)
    {
        m_XMin = x;
        m_YMin = y;
        m_Width = width;
        m_Height = height;
    }

    public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y)
    {
    }

    public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);

    /// <summary>
    /// These properties and the min/max edges below are read-only in this stub, unlike Unity, where
    /// each of them has a setter.
    /// </summary>
    public float x => m_XMin;
    public float y => m_YMin;
    public float width => m_Width;
    public float height => m_Height;

    public Vector2 size => new(m_Width, m_Height);

    public Vector2 center => new(m_XMin + m_Width / 2f, m_YMin + m_Height / 2f);

    public float xMin => m_XMin;
    public float yMin => m_YMin;
    public float xMax => m_Width + m_XMin;
    public float yMax => m_Height + m_YMin;

    public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

    public bool Equals(Rect other) => x.Equals(other.x) && y.Equals(other.y) && width.Equals(other.width) && height.Equals(other.height);
    public override bool Equals(object other) => other is Rect r && Equals(r);
    public override int GetHashCode() => HashCode.Combine(x, y, width, height);
    public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
}
