using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// A thrown body: a ballistic arc with a constant spin, ending where it falls back to the ground.
/// </summary>
public readonly struct Thrown
{
    private readonly Vector3 _origin;
    private readonly Vector3 _velocity;
    private readonly Vector3 _axis;
    private readonly Quaternion _rotation;
    private readonly float _spin;
    private readonly float _gravity;

    /// <param name="origin">Where the body leaves the hand.</param>
    /// <param name="rotation">The body's own orientation, which the spin turns about
    /// <paramref name="spinAxis"/> by <paramref name="spinDegrees"/> per second.</param>
    /// <param name="groundY">The ground's elevation where it lands: the flight ends when the body falls to it.</param>
    public Thrown(Vector3 origin, Quaternion rotation, Vector3 velocity, Vector3 spinAxis, float spinDegrees,
        float groundY, float gravity = 9.81f)
    {
        _origin = origin;
        _rotation = rotation;
        _velocity = velocity;
        _spin = spinDegrees;
        // Gravity is floored at 0.01, so the flight time below never divides by zero or by a
        // negative number.
        _gravity = Mathf.Max(0.01f, gravity);
        // A zero-length spin axis falls back to world up, so AngleAxis always gets a usable axis.
        _axis = spinAxis.sqrMagnitude > 1e-8f ? spinAxis.normalized : Vector3.up;

        // The later root of y(t) = origin.y + velocity.y·t - ½·g·t² = groundY.
        var height = origin.y - groundY;
        // Height is clamped at 0, so an origin already below the ground counts as on it and the
        // root stays real. With height 0 the flight is 2·vy/g: vy 4.905 and g 9.81 give 1 s. A
        // downward vy gives 0.
        var discriminant = velocity.y * velocity.y + 2f * _gravity * Mathf.Max(0f, height);
        FlightSeconds = (velocity.y + Mathf.Sqrt(discriminant)) / _gravity;
    }

    /// <summary>Seconds in the air: the climb and the fall back to the ground height given at construction.</summary>
    public float FlightSeconds { get; }

    /// <summary>An arcing hop between two points at a given progress.</summary>
    /// <remarks>At progress 0 and 1 it is at the two points; at 0.5 it is <paramref name="apex"/> above their midpoint.</remarks>
    public static Vector3 Arc(Vector3 from, Vector3 to, float apex, float progress)
    {
        // A parabola with no air resistance: the launch velocity that reaches the apex by halfway and lands the
        // body on the target at the end.
        return At(from, to - from + Vector3.up * (4f * apex), 8f * apex, Mathf.Clamp01(progress));
    }

    /// <summary>
    /// Arc passes progress as t with gravity 8·apex. For apex 1 the extra upward speed is 4, so at
    /// t 0.5 the arc is 2 − 1 = 1 above the midpoint. At t 1 it is 4 − 4 = 0 above the target.
    /// </summary>
    private static Vector3 At(Vector3 origin, Vector3 velocity, float gravity, float t)
        => origin + velocity * t + Vector3.down * (0.5f * gravity * t * t);

    /// <summary>Where the body is, and which way it points, <paramref name="seconds"/> into the flight,
    /// clamped to the flight's length.</summary>
    public void Pose(float seconds, out Vector3 position, out Quaternion rotation)
    {
        // Past the landing time, the body holds its landing pose.
        var at = Mathf.Clamp(seconds, 0f, FlightSeconds);
        position = At(_origin, _velocity, _gravity, at);
        // The spin multiplies on the left, so it turns about the axis in world space after the
        // body's own orientation.
        rotation = Quaternion.AngleAxis(_spin * at, _axis) * _rotation;
    }
}
