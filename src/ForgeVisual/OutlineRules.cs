namespace ForgeVisual;

/// <summary>
/// The outline pass's pure decisions, so they are tested without Unity: a pixel width that reads the same on every screen (the caller's vertical resolution), the wake
/// clock's tests, and the colour check.
/// </summary>
internal static class OutlineRules
{
    /// <summary>The default width in pixels at 1080p.</summary>
    public const float DefaultWidth = 1.6f;

    public const float NearAlways = 3;

    public const float ViewCosine = -0.1f;

    public const int RefreshPerFrame = 24;

    public const int LimbSettleFrames = 45;

    public const float WakeSeconds = 6;

    public const float WakeScanSeconds = 0.25f;

    public const float Unlimited = 1e6f;

    /// <summary>Whether a wake's look-again is due: the wake still running and its next scan reached, both in the outline's own clock (seconds).</summary>
    public static bool WakeScanDue(float now, float wakeUntil, float nextScan) => now < wakeUntil && now >= nextScan;

    /// <summary>The expiry's moment: <paramref name="seconds"/> from <paramref name="now"/>, or never when <paramref name="seconds"/> is not above zero.</summary>
    public static float Until(float now, float seconds) => seconds > 0 ? now + seconds : float.PositiveInfinity;

    /// <summary>The width at <paramref name="screenHeight"/> (the caller's <c>UnityEngine.Screen.height</c>) for a <paramref name="width1080"/> given at 1080p - the same width seen on a 720p or 1440p screen.</summary>
    public static float PixelWidth(float width1080, int screenHeight) => width1080 * Math.Max(1, screenHeight) / 1080f;

    /// <summary>The colour and seconds check: null when both are valid.</summary>
    public static string? Problem(OutlineColor color, float seconds) =>
      !color.Valid ? "the colour must be finite, not negative, with alpha 0..1" :
        !float.IsFinite(seconds) || seconds < 0 ? "seconds must be 0 (until removed) or more" : null;
}

/// <summary>
/// Picks which outlined visuals are drawn this frame, within a draw budget.
/// </summary>
internal static class OutlineDrawSet
{
    /// <summary>
    /// The pass's slice for the frame: the drawable visuals in <paramref name="candidates"/>, in the order given, whose <paramref name="draws"/> still fit in
    /// <paramref name="budget"/>; returns how many candidates were not drawable.
    /// </summary>
    public static int Collect<T>(IEnumerable<T> candidates, Func<T, bool> drawn, Func<T, int> draws, int budget, List<T> into)
    {
        // Cleared so the list holds only this frame's slice.
        into.Clear();
        int undrawable = 0;
        int spent = 0;
        foreach (T v in candidates)
        {
            if (!drawn(v))
            {
                // Only non-drawable candidates are counted. Those left out for budget are not.
                undrawable++;
                continue;
            }

            int ask = draws(v);
            // An overflow doesn't stop the scan; a cheaper later candidate can still fit. With
            // budget 10 and draws 6, 6, 3, the first and third are taken.
            if (spent + ask <= budget)
            {
                spent += ask;
                into.Add(v);
            }
        }

        return undrawable;
    }
}
