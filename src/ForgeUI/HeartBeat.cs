using System;

namespace ForgeUI;

/// <summary>The heart readings off the game's status HUD: the rate it shows, the pulse's beat, and how high the rate stands.</summary>
internal static class HeartBeat
{
    /// <summary>
    /// The rate the game shows: its randomised reading when it has one, else the current rate,
    /// rounded to whole beats a minute and never below 0.
    /// </summary>
    internal static int Shown(float randomized, float current)
    {
        var bpm = randomized > 0f && float.IsFinite(randomized) ? randomized : current;
        return float.IsFinite(bpm) ? Math.Max(0, (int)MathF.Round(bpm)) : 0;
    }

    /// <summary>The beat, 0 to 1: 1 at the top of each pulse of the game's pulse wave.</summary>
    internal static float Pulse(float radians) =>
        float.IsFinite(radians) ? Math.Max(0f, MathF.Sin(radians)) : 0f;

    /// <summary>Where the rate stands between the game's least and most, 0 to 1.</summary>
    internal static float Level(float bpm, float min, float max) =>
        max > min ? Ease.Clamp01((bpm - min) / (max - min)) : 0f;
}
