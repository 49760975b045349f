namespace ForgeUI;

/// <summary>A slider: a number on a range, moved in steps, read by drag or by nudge.</summary>
/// <remarks>
/// The value is read through its callbacks rather than owned, because a slider almost always
/// binds a setting or a project you already own. Reading then writing is the whole protocol, and
/// `Nudge` is the same write for a keyboard, a wheel, or a stick.
/// </remarks>
public sealed class UISlider : UIControl
{
    readonly Func<float> _get;

    readonly Action<float> _set;

    readonly Func<float, string>? _format;

    public UISlider(string label, float min, float max, float step, Func<float> get, Action<float> set, Func<float, string>? format = null)
        : base(label)
    {
        // NaN and infinities fail IsFinite, and min equal to max is refused too, so the span Max -
        // Min is always positive and finite.
        if (!float.IsFinite(min) || !float.IsFinite(max) || min >= max)
        {
            throw new ArgumentException("a slider needs a finite min below its max", nameof(max));
        }

        // A step of zero is accepted, and so is a step equal to the whole span. A negative step,
        // or one longer than the range, throws.
        if (!float.IsFinite(step) || step < 0f || step > max - min)
        {
            throw new ArgumentOutOfRangeException(nameof(step), step, "the step is outside 0 to the range");
        }

        Min = min;
        Max = max;
        Step = step;
        _get = get ?? throw new ArgumentNullException(nameof(get));
        _set = set ?? throw new ArgumentNullException(nameof(set));
        _format = format;
    }

    /// <summary>The lowest value.</summary>
    public float Min { get; }

    /// <summary>The highest value.</summary>
    public float Max { get; }

    /// <summary>The size of one step.</summary>
    public float Step { get; }

    /// <summary>The current value, snapped.</summary>
    public float Value => SliderMath.Snap(_get(), Min, Max, Step);

    /// <summary>Set the value, snapped and bounded.</summary>
    public void SetValue(float value)
    {
        var snapped = SliderMath.Snap(value, Min, Max, Step);
        // Both sides are snapped, so the setter is only called when the snapped value actually
        // changes. Repeated presses at the same spot write nothing.
        if (snapped != Value)
        {
            _set(snapped);
        }
    }

    /// <summary>Move by a whole number of steps.</summary>
    public void Nudge(int steps) => SetValue(SliderMath.Nudge(Value, steps, Min, Max, Step));

    /// <summary>Take the value where the finger is, as a fraction across the track.</summary>
    public void SetFraction(float fraction) => SetValue(SliderMath.ValueAtFraction(fraction, Min, Max, Step));

    /// <summary>The value as the panel reads it.</summary>
    public string Text(float value) => _format?.Invoke(value) ?? SliderMath.Text(value, Step);

    internal override bool Press(float fraction)
    {
        // Press and Move report true only when the snapped value moved. A push against Min or Max,
        // or a zero nudge, returns false.
        var before = Value;
        SetFraction(fraction);
        return Value != before;
    }

    internal override bool Move(int steps)
    {
        var before = Value;
        Nudge(steps);
        return Value != before;
    }

    internal override bool Drags => true;
}
