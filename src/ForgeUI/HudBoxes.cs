namespace ForgeUI;

/// <summary>
/// Keeps a registered HUD element's box stable. <see cref="Settle"/> keeps
/// the current box while a measurement stays inside a tolerance of it, so
/// small motion does not redraw it. <see cref="Step"/> rounds a size up to a
/// whole number of steps.
/// </summary>
internal static class HudBoxes
{
    /// <summary>
    /// How far, in pixels, any edge may move before the measured box
    /// replaces the kept one.
    /// </summary>
    public const float Tolerance = 6f;

    public static HudBox? Settle(HudBox? kept, HudBox? measured)
    {
        // Without a kept box the measurement is taken as is. A missing measurement returns null
        // and so clears the box.
        if (kept is not { } k || measured is not { } m) return measured;
        // The comparison is strict: an edge moving exactly 6 pixels keeps the old box.
        var moved = Math.Abs(k.Left - m.Left) > Tolerance || Math.Abs(k.Right - m.Right) > Tolerance
            || Math.Abs(k.Bottom - m.Bottom) > Tolerance || Math.Abs(k.Top - m.Top) > Tolerance;
        return moved ? m : k;
    }
    /// <summary>
    /// With the default step, 17 rounds up to 24 and 16 stays 16. Zero or negative sizes give 0.
    /// </summary>
    public static float Step(float size, float step = 8f) =>
        size <= 0f ? 0f : MathF.Ceiling(size / step) * step;
}
