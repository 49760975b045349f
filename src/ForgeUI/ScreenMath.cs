namespace ForgeUI;

/// <summary>Small sums shared by everything that places on the HUD strip.</summary>
internal static class ScreenMath
{
    /// <summary>
    /// A viewport point (0 to 1 across and up) as a HUD position about the strip's centre: the
    /// viewport's middle is (0, 0) and its edges are at plus and minus the half extents.
    /// </summary>
    internal static (float X, float Y) ViewportToHud(float vx, float vy, float halfWidth, float halfHeight) =>
        ((vx - 0.5f) * 2f * halfWidth, (vy - 0.5f) * 2f * halfHeight);

    /// <summary>
    /// Where a span of <paramref name="size"/> starts (its low edge) from an element's origin, given
    /// the way it flows: forward (positive) from the origin, backward (negative) up to it, or
    /// centred on it (zero). A size of 100 gives 0, -100 and -50.
    /// </summary>
    internal static float Span(int flow, float size) =>
        flow > 0 ? 0f : flow < 0 ? -size : -size / 2f;
}
