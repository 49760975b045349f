using System;

namespace ForgeUI;

/// <summary>Angles on the horizontal plane, and where a bearing meets the screen's edge.</summary>
internal static class Bearing
{
    /// <summary>
    /// The signed angle in degrees from the look direction (fx, fz) to the direction (vx, vz):
    /// 0 straight ahead, positive to the right, -180 to 180. NaN when either has no length.
    /// </summary>
    internal static float Relative(float fx, float fz, float vx, float vz)
    {
        if ((fx == 0f && fz == 0f) || (vx == 0f && vz == 0f)) return float.NaN;
        // The cross product's sign is negated, since x runs right of z in a left-handed world.
        return MathF.Atan2(fz * vx - fx * vz, fx * vx + fz * vz) * (180f / MathF.PI);
    }

    /// <summary>
    /// Where a bearing (0 ahead = top, 90 right) meets the edge of a screen of this aspect, in
    /// screen units with the centre at 0 and the height running -0.5 to 0.5, and the angle in
    /// degrees pointing from the centre to that point (0 along +x).
    /// </summary>
    internal static (float X, float Y, float Degrees) EdgePoint(float azimuth, float aspect)
    {
        var radians = azimuth * (MathF.PI / 180f);
        var dx = MathF.Sin(radians);
        var dy = MathF.Cos(radians);
        var halfW = aspect / 2f;
        const float halfH = 0.5f;
        // The nearer of the two edges the ray crosses.
        var tx = MathF.Abs(dx) > 1e-6f ? halfW / MathF.Abs(dx) : float.PositiveInfinity;
        var ty = MathF.Abs(dy) > 1e-6f ? halfH / MathF.Abs(dy) : float.PositiveInfinity;
        var t = MathF.Min(tx, ty);
        var degrees = MathF.Atan2(dy, dx) * (180f / MathF.PI);
        return (dx * t, dy * t, degrees);
    }
}
