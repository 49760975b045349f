using System;

namespace ForgeUI;

/// <summary>
/// The reveal an element plays when it says it changed: a front sweeps across its box from the
/// side it flows from (both ways from the middle when it is centred), showing what it passes; then
/// what it drew flashes toward white and locks, while corner brackets trace out and burst.
/// </summary>
internal static class HudReveal
{
    internal const float SweepSeconds = 0.35f;
    internal const float LockSeconds = 0.3f;
    internal const float Total = SweepSeconds + LockSeconds;

    internal static bool Running(float age) => age >= 0f && age < Total;

    /// <summary>How far the sweep has gone, 0 to 1, eased out.</summary>
    internal static float Sweep(float age) => Ease.OutCubic(Ease.Clamp01(age / SweepSeconds));

    /// <summary>The lock flash, 1 as the sweep ends and falling to 0.</summary>
    internal static float Lock(float age) =>
        age < SweepSeconds ? 0f : 1f - Ease.Clamp01((age - SweepSeconds) / LockSeconds);

    /// <summary>The brackets' trace, 0 to 1 over the sweep.</summary>
    internal static float Trace(float age) => Ease.Clamp01(age / SweepSeconds);

    /// <summary>The brackets' burst outward, a bump over the lock.</summary>
    internal static float Burst(float age)
    {
        if (age < SweepSeconds) return 0f;
        var t = Ease.Clamp01((age - SweepSeconds) / LockSeconds);
        return MathF.Sin(t * MathF.PI);
    }

    /// <summary>The box's span on an axis of that flow: see <see cref="ScreenMath.Span"/>.</summary>
    internal static void Extent(int flow, float size, out float low, out float high)
    {
        low = ScreenMath.Span(flow, size);
        high = low + size;
    }

    /// <summary>Where the sweep's front stands; a centred sweep has a second front, else NaN.</summary>
    internal static float Front(int flow, float x0, float x1, float sweep, out float second)
    {
        Swept(flow, x0, x1, sweep, out var low, out var high);
        second = flow == 0 ? low : float.NaN;
        return flow < 0 ? low : high;
    }

    /// <summary>How much of a piece from <paramref name="left"/> to <paramref name="right"/> the sweep has passed, 0 to 1.</summary>
    internal static float Passed(int flow, float x0, float x1, float sweep, float left, float right)
    {
        // What lies outside the box counts as passed once the sweep is done.
        if (sweep >= 1f) return 1f;
        Swept(flow, x0, x1, sweep, out var low, out var high);
        if (right <= left) return left >= low && left <= high ? 1f : 0f;
        var covered = Math.Min(right, high) - Math.Max(left, low);
        return Math.Clamp(covered / (right - left), 0f, 1f);
    }

    /// <summary>The stretch from <paramref name="x0"/> to <paramref name="x1"/> the sweep has passed.</summary>
    private static void Swept(int flow, float x0, float x1, float sweep, out float low, out float high)
    {
        if (flow > 0) { low = x0; high = x0 + sweep * (x1 - x0); }
        else if (flow < 0) { low = x1 - sweep * (x1 - x0); high = x1; }
        else
        {
            var mid = (x0 + x1) / 2f;
            var half = sweep * (x1 - x0) / 2f;
            low = mid - half;
            high = mid + half;
        }
    }
}
