// Stand-in for UnityEngine.Vector2, written from ForgeCore's callers: it computes for real.
namespace UnityEngine;

public struct Vector2 : IEquatable<Vector2>
{
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }

    public static Vector2 zero => new(0f, 0f);

    public float sqrMagnitude => x * x + y * y;

    public float magnitude => MathF.Sqrt(sqrMagnitude);

    public static float Dot(Vector2 lhs, Vector2 rhs) => lhs.x * rhs.x + lhs.y * rhs.y;

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);

    public static bool operator ==(Vector2 lhs, Vector2 rhs) => (lhs - rhs).sqrMagnitude < 9.99999944e-11f;
    public static bool operator !=(Vector2 lhs, Vector2 rhs) => !(lhs == rhs);

    public bool Equals(Vector2 other) => x.Equals(other.x) && y.Equals(other.y);
    public override bool Equals(object other) => other is Vector2 v && Equals(v);
    /// <summary>
    /// The hash comes from HashCode.Combine, seeded per process, unlike Unity's shift-and-XOR of
    /// the component hashes, so values differ between runs.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"({x:F2}, {y:F2})";
}
