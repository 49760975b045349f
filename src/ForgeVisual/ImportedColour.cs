namespace ForgeVisual;

/// <summary>
/// Colour conversions between linear floats and sRGB bytes.
/// </summary>
internal static class ImportedColour
{
    /// <summary>A linear value as an sRGB byte.</summary>
    internal static byte LinearToSrgbByte(float linear)
    {
        // Clamping first keeps out-of-range linear values at the ends of the byte range.
        return UnitToByte(ColourSpace.ToSrgb(Math.Clamp(linear, 0f, 1f)));
    }

    /// <summary>Unit interval to a byte, rounding half away from zero.</summary>
    internal static byte UnitToByte(float value)
    {
        // E.g. 0.5 × 255 = 127.5, which rounds to 128.
        return (byte)MathF.Round(Math.Clamp(value, 0f, 1f) * 255f, MidpointRounding.AwayFromZero);
    }
}
