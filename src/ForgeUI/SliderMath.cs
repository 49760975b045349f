using System.Globalization;

namespace ForgeUI;

/// <summary>
/// The numeric helpers <see cref="Slider"/> uses, pulled out as pure functions so
/// the rounding and the nudge rules are tested without standing up a Unity object.
/// </summary>
internal static class SliderMath
{
    /// <summary>
    /// Snaps <paramref name="value"/> into <c>[min, max]</c> and, when a step is
    /// known, to the nearest multiple of it measured from the range's own low
    /// end. A step of zero or less snaps to nothing.
    /// </summary>
    internal static float Snap(float value, float min, float max, float step)
    {
        // NaN and infinities fall back to min as given, even in a reversed range.
        if (!float.IsFinite(value)) return min;
        // A reversed range is accepted by ordering its ends.
        var lower = Math.Min(min, max);
        var upper = Math.Max(min, max);
        value = Math.Clamp(value, lower, upper);
        if (step > 0 && float.IsFinite(step))
            value = Math.Clamp(lower + MathF.Round((value - lower) / step) * step, lower, upper);
        return value;
    }

    /// <summary>Where <c>value</c> sits in the range, from 0 at <c>min</c> to 1 at <c>max</c>.</summary>
    internal static float Fraction(float value, float min, float max)
    {
        var range = max - min;
        // A range of near-zero width reads as 0 rather than dividing by it.
        return Math.Abs(range) <= 1e-6f || !float.IsFinite(value) ? 0 : Math.Clamp((value - min) / range, 0, 1);
    }

    /// <summary>Turns a position along the track into a snapped value.</summary>
    internal static float ValueAtFraction(float fraction, float min, float max, float step) =>
        Snap(min + (max - min) * (float.IsFinite(fraction) ? Math.Clamp(fraction, 0, 1) : 0), min, max, step);

    /// <summary>Steps by a whole number of increments from the current (snapped) value.</summary>
    internal static float Nudge(float value, int steps, float min, float max, float step) =>
        Snap(Snap(value, min, max, step) + steps * (step > 0 ? step : Math.Abs(max - min) / 100), min, max, step);

    /// <summary>How many decimals suit the step: a whole step shows none, a fifth shows one.</summary>
    internal static string Text(float value, float step)
    {
        // Step 0.2 shows 1 decimal and step 0.05 shows 2. Without a step, 2 are shown. The 0.0001
        // stops 0.1 from rounding up to 2 decimals through float error.
        var decimals = step <= 0 ? 2
            : step >= 1 ? 0
            : Math.Clamp((int)MathF.Ceiling(-MathF.Log10(step) - 0.0001f), 0, 4);
        return (float.IsFinite(value) ? value : 0).ToString("F" + decimals.ToString(CultureInfo.InvariantCulture),
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Where the knob is to go this frame: the grab position moved by the
    /// cursor's travel, held inside the track. A position or delta that is
    /// not a number gives the left end.
    /// </summary>
    internal static float Step(float position, float delta, float left, float right)
    {
        if (!float.IsFinite(position) || !float.IsFinite(delta)) return left;
        // The knob moves against the sign of the delta.
        return Math.Clamp(position - delta, Math.Min(left, right), Math.Max(left, right));
    }

    /// <summary>
    /// The value under an x: the fraction that x is along the track.
    /// </summary>
    internal static float ValueAt(float position, float left, float right) =>
        right <= left ? 0 : Fraction(position, left, right);

    /// <summary>Where the knob for a value stands along the track.</summary>
    internal static float PositionOf(float value, float left, float right) =>
        left + (right - left) * Fraction(value, 0, 1);

    /// <summary>The readout beside the track: a whole percentage.</summary>
    internal static string Text(float value) =>
        ((int)MathF.Round(Fraction(value, 0, 1) * 100)).ToString(CultureInfo.InvariantCulture);
}
