namespace ForgeVisual;

/// <summary>
/// The sRGB ⇄ linear conversions and the emission glow built on them. Colours stored by this
/// mod are sRGB; the glow math runs in linear.
/// </summary>
public static class ColourSpace
{
    public const float EmissionPerUnit = 0.01f;

    // The IEC 61966-2-1 curve in both directions, channel by channel.
    public static float ToLinear(float c) =>
        c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);

    public static float ToSrgb(float l) =>
        l <= 0.0031308f ? l * 12.92f : 1.055f * MathF.Pow(l, 1f / 2.4f) - 0.055f;

    // The emission colour in the space the camera draws in: linear for an HDR camera and
    // sRGB for an SDR one, each scaled by the gain.
    public static float Glow(float c, float gain, bool hdr) =>
        hdr ? ToLinear(c) * gain : ToSrgb(ToLinear(c) * ToLinear(gain));

    /// <summary>
    /// Only the first three channels are read, so alpha is dropped. An array shorter than three
    /// throws.
    /// </summary>
    public static float[] Glow(float[] c, float gain, bool hdr) =>
        new[] { Glow(c[0], gain, hdr), Glow(c[1], gain, hdr), Glow(c[2], gain, hdr) };

    // Splits a glow into a colour and an intensity: the channels divide by their brightest,
    // and the colour encodes back to sRGB.
    public static (float[] color, float intensity) FromGlow(float r, float g, float b, bool hdr)
    {
        // In SDR the inputs are sRGB, so they are decoded to linear before the peak is taken.
        var l = hdr ? new[] { r, g, b } : new[] { ToLinear(r), ToLinear(g), ToLinear(b) };
        var peak = Math.Max(l[0], Math.Max(l[1], l[2]));
        // A peak of zero or below (black, or all channels negative) gives black at intensity 0
        // rather than dividing by zero. For example, linear (0.5, 0.25, 0) has peak 0.5 and colour
        // (1, ToSrgb(0.5), 0).
        return peak > 0
            ? (new[] { ToSrgb(l[0] / peak), ToSrgb(l[1] / peak), ToSrgb(l[2] / peak) },
               hdr ? peak : ToSrgb(peak))
            : (new float[3], 0f);
    }
}
