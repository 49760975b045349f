// Stand-in for BepInEx's accepted-value rules (AcceptableValueBase, AcceptableValueRange), written from ForgeCore's
// callers: a setting's value is clamped into its range.
namespace BepInEx.Configuration;

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);

    /// <summary>The comment line written above the setting in the .cfg file.</summary>
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue)
    {
        if (maxValue.CompareTo(minValue) < 0)
            throw new ArgumentException("minValue has to be lower than maxValue");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }

    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (MaxValue.CompareTo(value) < 0)
            return MaxValue;
        if (MinValue.CompareTo(value) > 0)
            return MinValue;
        return value;
    }

    public override string ToDescriptionString() =>
        FormattableString.Invariant($"# Acceptable value range: From {MinValue} to {MaxValue}");
}
