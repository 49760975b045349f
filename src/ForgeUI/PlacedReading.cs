using System;

namespace ForgeUI;

/// <summary>
/// A placed readout's value as it shows: the value to a tenth, its maximum, the share of it in
/// whole percent and as a fill, and whether it reads low. Two readings that show alike are equal.
/// </summary>
internal readonly record struct PlacedReading(double Value, double Maximum, int Percent, float Fill, bool Low)
{
    /// <summary>The reading of a value against its maximum (0 for none) and the low mark.</summary>
    internal static PlacedReading Of(double value, double maximum, float lowBelow)
    {
        var shown = Math.Round(value, 1);
        var share = maximum > 0 ? Math.Clamp(value / maximum, 0, 1) : 0;
        return new PlacedReading(shown, maximum, (int)Math.Round(share * 100), (float)Math.Round(share, 3), value < lowBelow);
    }

    /// <summary>
    /// The value carried on at <paramref name="rate"/> a second for <paramref name="seconds"/>: held
    /// within 0 and the maximum when there is one, and at 0 when falling with none.
    /// </summary>
    internal static double Carried(double value, double maximum, double rate, float seconds)
    {
        var carried = value + rate * Math.Max(0f, seconds);
        if (maximum > 0) return Math.Clamp(carried, 0, maximum);
        return rate < 0 ? Math.Max(0, carried) : carried;
    }
}
