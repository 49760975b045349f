namespace ForgeUI;

/// <summary>The soft glow round HUD pieces mods draw: how strong and how wide, under the player's Glow setting.</summary>
public sealed class HudGlowSettings
{
    /// <summary>The glow's strength before the player's setting, 0 to 1.</summary>
    public float Strength { get; set; } = 0.35f;

    /// <summary>How far the glow reaches past a piece, in design px.</summary>
    public float Radius { get; set; } = 6f;

    /// <summary>The strength drawn with, the player's multiplier (0 to 2) applied.</summary>
    internal float Effective(float player) => Ease.Clamp01(Strength) * (player > 0f ? player : 0f);
}
