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

    public static Rect zero => new(0f, 0f, 0f, 0f);

    public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);

    public float x { get => m_XMin; set => m_XMin = value; }
    public float y { get => m_YMin; set => m_YMin = value; }
    public float width { get => m_Width; set => m_Width = value; }
    public float height { get => m_Height; set => m_Height = value; }

    public Vector2 position
    {
        get => new(m_XMin, m_YMin);
        set { m_XMin = value.x; m_YMin = value.y; }
    }

    public Vector2 size
    {
        get => new(m_Width, m_Height);
        set { m_Width = value.x; m_Height = value.y; }
    }

    public Vector2 center => new(m_XMin + m_Width / 2f, m_YMin + m_Height / 2f);

    public Vector2 min => new(xMin, yMin);
    public Vector2 max => new(xMax, yMax);

    public float xMin
    {
        get => m_XMin;
        set { float oldMax = xMax; m_XMin = value; m_Width = oldMax - m_XMin; }
    }

    public float yMin
    {
        get => m_YMin;
        set { float oldMax = yMax; m_YMin = value; m_Height = oldMax - m_YMin; }
    }

    public float xMax
    {
        get => m_Width + m_XMin;
        set => m_Width = value - m_XMin;
    }

    public float yMax
    {
        get => m_Height + m_YMin;
        set => m_Height = value - m_YMin;
    }

    public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

    public bool Contains(Vector3 point) => Contains((Vector2)point);

    public static bool operator ==(Rect lhs, Rect rhs) => lhs.Equals(rhs);
    public static bool operator !=(Rect lhs, Rect rhs) => !lhs.Equals(rhs);

    public bool Equals(Rect other) => x.Equals(other.x) && y.Equals(other.y) && width.Equals(other.width) && height.Equals(other.height);
    public override bool Equals(object other) => other is Rect r && Equals(r);
    public override int GetHashCode() => HashCode.Combine(x, y, width, height);
    public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
}
