using System;

namespace ForgeCore;

/// <summary>
/// Small arithmetic for an orbiting view, pure of the game.
/// </summary>
internal static class OrbitMath
{
    /// <summary>
    /// A hit distance held between the nearer of <paramref name="radius"/> and
    /// <paramref name="length"/>, and <paramref name="length"/> itself.
    /// </summary>
    public static float Pulled(float hitDistance, float length, float radius) =>
        Math.Clamp(hitDistance, Math.Min(radius, length), length);

    /// <summary>
    /// Moves a 0..1 blend one frame's worth outward or inward, taking <paramref name="seconds"/>
    /// for the whole way; a non-positive duration jumps at once.
    /// </summary>
    public static float Blend(float at, bool outward, float dt, float seconds)
    {
        // Example: dt 0.016 with seconds 0.5 gives a step of 0.032, about 31 frames end to end. A
        // step of 1 reaches either end at once.
        var step = seconds > 0f ? dt / seconds : 1f;
        // The clamp keeps the blend in 0..1 however large dt is.
        return Math.Clamp(at + (outward ? step : -step), 0f, 1f);
    }
}
