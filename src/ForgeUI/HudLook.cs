using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// A HUD theme the look-styled widgets draw with: its colours, its text sizes (design px at scale
/// 1), its fonts, its panel, bar and key styles, its widths and placements, and how it writes
/// figures. Widgets take <see cref="Scaled"/> copies for the player's per-part scale.
/// </summary>
public sealed class HudLook
{
    // Colours.
    public Color Text { get; set; } = UIKitColors.Cockpit;
    public Color Dim { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.55f);
    public Color Danger { get; set; } = UIKitColors.Red;
    public Color Warn { get; set; } = UIKitColors.Amber;
    public Color Accent { get; set; } = UIKitColors.Orange;
    public Color Objective { get; set; } = UIKitColors.Amber;
    public Color Tool { get; set; } = UIKitColors.Cyan;
    public Color Infection { get; set; } = UIKitColors.Infection;
    public Color Scan { get; set; } = UIKitColors.Cyan;
    public Color ScanTrack { get; set; } = UIKitColors.Faded(UIKitColors.Cyan, 0.2f);
    public Color Line { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.2f);
    public Color Plate { get; set; } = UIKitColors.Faded(UIKitColors.Plate, 0.7f);
    public Color PlateLight { get; set; } = UIKitColors.Faded(UIKitColors.Plate, 0.45f);

    // Text sizes, design px.
    public float Meta { get; set; } = 12f;
    public float Body { get; set; } = 15f;
    public float Em { get; set; } = 17f;
    public float Big { get; set; } = 24f;
    public float Hero { get; set; } = 40f;

    /// <summary>The scale every size and measure is multiplied by.</summary>
    public float Scale { get; set; } = 1f;

    // Fonts.
    public UIKitFont Label { get; set; } = UIKitFont.Tech;
    public UIKitFont Face { get; set; } = UIKitFont.Tech;
    public UIKitFont Name { get; set; } = UIKitFont.Tech;
    public UIKitFont Prose { get; set; } = UIKitFont.Game;

    // Styles.
    public HudPanelStyle Panel { get; set; } = HudPanelStyle.Plate;
    public HudBarStyle Bar { get; set; } = HudBarStyle.Cells;
    public HudKeyStyle Keys { get; set; } = HudKeyStyle.Outline;
    public HudVitalsPlace VitalsAt { get; set; } = HudVitalsPlace.BottomLeft;

    // Flags.
    public bool BoldFigures { get; set; } = true;
    public bool BoldText { get; set; }
    public bool UpperNames { get; set; }
    public bool NamesInColour { get; set; }
    public bool NameDot { get; set; }
    public bool CornerShade { get; set; }
    public bool Brackets { get; set; }

    // Measures, design px.
    /// <summary>The width of the player's colour stripe at a board's edge; 0 for none.</summary>
    public float Stripe { get; set; } = 3f;
    /// <summary>How far outside a board its edge rule stands; 0 for none.</summary>
    public float EdgeRule { get; set; }
    public float VitalsWidth { get; set; } = 300f;
    public float SlotWidth { get; set; } = 260f;
    public float HeldWidth { get; set; } = 300f;
    public float ExtraWidth { get; set; } = 260f;
    public float TimerTop { get; set; } = 60f;
    public float SubtitlesBottom { get; set; } = 220f;
    public float MatesBottom { get; set; } = 160f;

    // Letter spacing, as a share of the font size.
    public float TitleTracking { get; set; } = 0.08f;
    public float NameTracking { get; set; } = 0.04f;
    public float AlarmTracking { get; set; } = 0.12f;

    /// <summary>Sprites the look brings itself, by the game's sprite name; the rest are the game's own.</summary>
    public Dictionary<string, Sprite> Sprites { get; set; } = new();

    /// <summary>A whole number as the look writes figures.</summary>
    public string Figure(int n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>A share in whole percent: 42 reads "42%".</summary>
    public string Percent(int n) => Figure(n) + "%";

    /// <summary>A count: 3 reads "×3".</summary>
    public string Times(int n) => "×" + Figure(n);

    /// <summary>A copy at <paramref name="factor"/> times this look's scale; this look when the factor is 1.</summary>
    public HudLook Scaled(float factor)
    {
        if (factor == 1f) return this;
        var copy = (HudLook)MemberwiseClone();
        copy.Scale = Scale * factor;
        return copy;
    }

    /// <summary>
    /// The default look in a section's colours: the text, the accent and the warning colour as given,
    /// and the rest worked out from them.
    /// </summary>
    public static HudLook FromColours(Color text, Color accent, Color danger) => new()
    {
        Text = text,
        Dim = UIKitColors.Faded(text, 0.55f),
        Line = UIKitColors.Faded(text, 0.2f),
        Accent = accent,
        Objective = accent,
        Danger = danger,
    };
}
