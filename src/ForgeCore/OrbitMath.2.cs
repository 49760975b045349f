using System;

namespace ForgeCore;

/// <summary>The orbit camera's pure numbers, kept apart so the arithmetic is testable without a game world or a camera.</summary>
internal static class OrbitMath
{
    /// <summary>The distance to put the camera behind the imposter.</summary>
    /// <remarks>
    /// <paramref name="hitDistance"/> clamped to no more than <paramref name="length"/> and no less than the smaller of <paramref name="radius"/> and <paramref name="length"/>.
    /// </remarks>
    public static float Pulled(float hitDistance, float length, float radius) =>
        Math.Clamp(hitDistance, Math.Min(radius, length), length);

    /// <summary>Where the blend lands once a frame has spent <paramref name="dt"/> seconds at <paramref name="at"/>.</summary>
    /// <param name="at">Current blend in 0..1.</param>
    /// <param name="outward">Whether the blend moves up rather than down.</param>
    /// <param name="dt">Seconds since the last frame.</param>
    /// <param name="seconds">How long a full blend takes; at zero or below the blend moves the whole way at once.</param>
    public static float Blend(float at, bool outward, float dt, float seconds)
    {
        // dt 0.05 over 0.25 seconds moves the blend 0.2 per frame; the clamp stops overshoot past
        // 0 or 1.
        var step = seconds > 0f ? dt / seconds : 1f;
        return Math.Clamp(at + (outward ? step : -step), 0f, 1f);
    }

    /// <summary>Smoothstep easing over a blend.</summary>
    /// <param name="t">The blend.</param>
    public static float Eased(float t) => t * t * (3 - 2 * t);
}
