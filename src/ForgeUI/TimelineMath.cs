using System;
using System.Globalization;

namespace ForgeUI;

/// <summary>The sums behind a timeline: where a time falls on its bar and back, the nearest mark, and its clock and speed words.</summary>
internal static class TimelineMath
{
    /// <summary>How far along a duration a time stands, 0 to 1; 0 for no duration.</summary>
    internal static float Fraction(uint ms, uint durationMs) =>
        durationMs == 0 ? 0f : Math.Clamp((float)((double)ms / durationMs), 0f, 1f);

    /// <summary>The time at a point of the bar.</summary>
    internal static uint At(float x, float barX, float barWidth, uint durationMs)
    {
        if (barWidth <= 0f || durationMs == 0) return 0;
        var share = Math.Clamp((x - barX) / barWidth, 0f, 1f);
        return (uint)Math.Round(share * (double)durationMs);
    }

    /// <summary>The mark nearest a point of the bar within <paramref name="reach"/> of it, or -1.</summary>
    internal static int NearestMark(float x, float barX, float barWidth, uint durationMs, int count, Func<int, uint> timeOf, float reach)
    {
        var nearest = -1;
        var best = reach;
        for (var i = 0; i < count; i++)
        {
            var distance = Math.Abs(barX + Fraction(timeOf(i), durationMs) * barWidth - x);
            if (distance > best) continue;
            // The later of two equally near marks wins, as it is drawn on top.
            best = distance;
            nearest = i;
        }
        return nearest;
    }

    /// <summary>A time as the clock shows it: <c>m:ss</c>, or <c>h:mm:ss</c> from an hour.</summary>
    internal static string Clock(uint ms) => HudClock.Text(ms / 1000.0);

    /// <summary>A speed as its chip reads: "0.25×", "1×", "8×".</summary>
    internal static string Speed(float speed) => speed.ToString("0.##", CultureInfo.InvariantCulture) + "×";
}
