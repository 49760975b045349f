using System;

namespace ForgeUI;

/// <summary>The easing curves the HUD and screens animate with, each over 0..1.</summary>
internal static class Ease
{
    /// <summary>The value held to 0..1; NaN gives 0.</summary>
    internal static float Clamp01(float t) => t > 0f ? (t < 1f ? t : 1f) : 0f;

    /// <summary>Starts slow and speeds up.</summary>
    internal static float InCubic(float t)
    {
        t = Clamp01(t);
        return t * t * t;
    }

    /// <summary>Starts fast and slows to a stop.</summary>
    internal static float OutCubic(float t)
    {
        t = 1f - Clamp01(t);
        return 1f - t * t * t;
    }

    /// <summary>Overshoots the end a little and settles back onto it.</summary>
    internal static float OutBack(float t)
    {
        const float c1 = 1.70158f;
        const float c3 = c1 + 1f;
        t = Clamp01(t) - 1f;
        return 1f + c3 * t * t * t + c1 * t * t;
    }

    /// <summary>A blink between 0 and 1, rate times a second, starting at 1.</summary>
    internal static float Blink(float age, float rate) => 0.5f + 0.5f * MathF.Cos(age * rate * 2f * MathF.PI);

    /// <summary>Moves current towards target, closing the gap at rate per second whatever the frame time.</summary>
    internal static float Damp(float current, float target, float rate, float dt)
        => target + (current - target) * MathF.Exp(-rate * Math.Max(0f, dt));
}
