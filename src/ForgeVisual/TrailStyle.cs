using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// How a trail draws: an optional velocity-aligned flame, an optional camera-facing glow, an optional ribbon,
/// and any number of puff kinds trickled behind the head.
/// </summary>
public sealed class TrailStyle
{
    /// <summary>Ribbon points; 0 or 1 draws none.</summary>
    public int RibbonPoints { get; set; }
    /// <summary>
    /// Ribbon settings are read only when a trail or its line is built. Pooled trails keep them, so
    /// edit a style before renting from it.
    /// </summary>
    public float RibbonStep { get; set; } = 1f / 60f;
    public float RibbonWidth { get; set; } = 0.09f;
    /// <summary>
    /// The end width is the start width times this: 1 keeps the ribbon even, 0 tapers it to a
    /// point.
    /// </summary>
    public float RibbonTaper { get; set; } = 1f;
    public Color RibbonHead { get; set; } = Color.white;
    public Color RibbonTail { get; set; } = new(1f, 1f, 1f, 0f);
    /// <summary>The blend the ribbon's line material draws with.</summary>
    public FxBlend RibbonBlend { get; set; }

    /// <summary>The flame sheet, drawn stretched along its own motion.</summary>
    public SpriteSheet? Flame { get; set; }
    /// <summary>
    /// Used as the flame's flip rate through the sheet's cells.
    /// </summary>
    public float FlameFps { get; set; } = 30f;
    public float FlameSize { get; set; } = 0.55f;
    /// <summary>Length over width at rest - how far along the motion the flame stretches.</summary>
    public float FlameAspect { get; set; } = 2.2f;
    /// <summary>How much the stretch grows over the flight: 0 keeps it at its rest length.</summary>
    public float FlameGrowth { get; set; } = 1.3f;
    /// <summary>
    /// The flame draws at this one colour from start to end.
    /// </summary>
    public Color FlameColour { get; set; } = new(1f, 0.85f, 0.6f, 1f);

    /// <summary>The soft glow, camera-facing and pulsing, sitting behind the head.</summary>
    public SpriteSheet? Glow { get; set; }
    public float GlowSize { get; set; } = 0.9f;
    public Color GlowColour { get; set; } = new(1f, 0.6f, 0.25f, 0.7f);
    /// <summary>How far behind the head the flame and glow sit, along the motion.</summary>
    public float HeadBack { get; set; } = 0.25f;
    /// <summary>Flame breath and glow pulse, as a fraction: 0 holds both at constant scale and brightness.</summary>
    public float Flicker { get; set; } = 0.15f;

    /// <summary>
    /// Each puff kind gets its own rate debt at the same index in the trail. An empty array emits
    /// no puffs.
    /// </summary>
    public TrailPuff[] Puffs { get; set; } = System.Array.Empty<TrailPuff>();
}
