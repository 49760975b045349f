using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeVisual;

/// <summary>
/// The shape of a beam: the width, softness and opacity of its core and glow bands, and the flare at its tip.
/// </summary>
public sealed class BeamStyle
{
    /// <summary>
    /// The core band's half-width.
    /// </summary>
    public float CoreWidth { get; set; } = 0.03f;

    public float CorePerMetre { get; set; } = 0.0014f;

    /// <summary>
    /// The glow band's half-width.
    /// </summary>
    public float GlowWidth { get; set; } = 0.34f;

    /// <summary>
    /// How soft each band's profile is.
    /// </summary>
    public float CoreSharpness { get; set; } = 1.1f;

    /// <summary>
    /// The glow band's sharpness. Its default of 3.2 stands against the core's 1.1.
    /// </summary>
    public float GlowSharpness { get; set; } = 3.2f;

    /// <summary>
    /// How opaque each band is at its heart.
    /// </summary>
    public float CoreOpacity { get; set; } = 0.9f;

    /// <summary>
    /// The glow band's opacity. Its default of 0.45 is half the core's 0.9.
    /// </summary>
    public float GlowOpacity { get; set; } = 0.45f;

    public bool Column { get; set; } = true;

    /// <summary>
    /// Zero for none.
    /// </summary>
    public float FlareSize { get; set; }

    /// <summary>
    /// How opaque the flare is where it is drawn.
    /// </summary>
    public float FlareOpacity { get; set; } = 0.6f;

    public bool FlareAtEnd { get; set; }

    /// <summary>
    /// The default of zero leaves the flare unlifted.
    /// </summary>
    public float FlareLift { get; set; }
}
