namespace ForgeUI;

/// <summary>How a meter's reading is toned.</summary>
internal static class MeterMath
{
    /// <summary>
    /// Normal above <paramref name="warn"/>, warning at or below it, critical at or below
    /// <paramref name="critical"/>. Inverted, high readings are the bad ones.
    /// </summary>
    internal static MeterTone Tone(float value, float warn, float critical, bool inverted)
    {
        if (inverted)
        {
            value = 1f - value;
            warn = 1f - warn;
            critical = 1f - critical;
        }
        return value <= critical ? MeterTone.Critical : value <= warn ? MeterTone.Warn : MeterTone.Normal;
    }
}
