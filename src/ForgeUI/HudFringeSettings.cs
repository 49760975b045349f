using System;

namespace ForgeUI;

/// <summary>
/// The faint red and blue fringe on HUD pieces mods draw: how strong, how far apart, and a flare
/// a mod can set off (for a hit, say) that widens it for a moment.
/// </summary>
public sealed class HudFringeSettings
{
    private float _flareAt = float.NegativeInfinity;

    /// <summary>The fringe's alpha share, 0 to 1.</summary>
    public float Strength { get; set; } = 0.25f;

    /// <summary>How far each colour is shifted, in design px.</summary>
    public float Pixels { get; set; } = 1f;

    /// <summary>How long a flare lasts, in seconds.</summary>
    public float FlareSeconds { get; set; } = 0.25f;

    /// <summary>How much a flare widens the shift at its start.</summary>
    public float FlareBoost { get; set; } = 3f;

    /// <summary>Widens the fringe for a moment from now.</summary>
    public void Flare() => _flareAt = ForgeCore.Frame.GameTime;

    /// <summary>The alpha share drawn with: none when the player turned the fringe off.</summary>
    internal float Effective(bool player, float now) => player ? Ease.Clamp01(Strength) * Math.Min(2f, Boost(now)) : 0f;

    /// <summary>How much the shift is widened now: 1 at rest, more during a flare.</summary>
    internal float Boost(float now)
    {
        var age = now - _flareAt;
        if (age < 0f || age >= FlareSeconds || FlareSeconds <= 0f) return 1f;
        return 1f + (FlareBoost - 1f) * (1f - age / FlareSeconds);
    }
}
