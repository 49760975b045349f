using System;

namespace ForgeUI;

/// <summary>The sums behind the HUD's cell gauges and warning pulses.</summary>
internal static class GaugeMath
{
    /// <summary>How much of cell <paramref name="index"/> of <paramref name="count"/> a value of 0 to 1 fills, 0 to 1.</summary>
    internal static float Segment(float value, int index, int count)
    {
        if (count <= 0) return 0f;
        return Math.Clamp(value * count - index, 0f, 1f);
    }

    /// <summary>A gauge's state: 0 normal, 1 below its warning share, 2 empty.</summary>
    internal static int CellState(float value, float warnBelow) =>
        value <= 0f ? 2 : value < warnBelow ? 1 : 0;

    /// <summary>How many cells a magazine strip draws: one per round, 1 to <paramref name="max"/>.</summary>
    internal static int ArcCells(int rounds, int max) => Math.Clamp(rounds, 1, Math.Max(1, max));

    /// <summary>
    /// The alpha a critical reading is drawn at, <paramref name="since"/> seconds after it went
    /// critical (negative while it is not): 1 when not critical; pulsing twice a second when
    /// pulsing or critical; flashing for its first second then steady; flashing for half a second
    /// after a loss; steady with none.
    /// </summary>
    internal static float CriticalAlpha(MeterPulse pulse, float since, float now)
    {
        if (since < 0f) return 1f;
        var wave = 0.55f + 0.45f * MathF.Cos(2f * MathF.PI * 2f * since);
        return pulse switch
        {
            MeterPulse.None => 1f,
            MeterPulse.FlashThenSteady => since < 1f ? wave : 1f,
            MeterPulse.FlashOnLoss => since < 0.5f ? wave : 1f,
            _ => wave,
        };
    }
}
