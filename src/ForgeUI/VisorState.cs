/*
 * Holds the values a visor overlay draws from at one moment, starting with strength, cracks and
 * heat at zero and struts, brackets and slide at one.
 */
using UnityEngine;

namespace ForgeUI;

/// <summary>What a visor overlay shows at one moment.</summary>
public struct VisorState
{
    public float Strength;

    public Color Tint;

    public float Cracks;

    public ScreenCorner CrackCorner;

    public float Heat;

    public float Struts;

    public float Brackets;

    public float StrutSlide;

    /// <summary>
    /// Only `new VisorState()` runs this; `default(VisorState)` or an array element skips it and
    /// leaves Struts, Brackets and StrutSlide at zero.
    /// </summary>
    public VisorState()
    {
        Strength = 0f;
        Tint = default;
        Cracks = 0f;
        CrackCorner = ScreenCorner.TopLeft;
        Heat = 0f;
        Struts = 1f;
        Brackets = 1f;
        StrutSlide = 1f;
    }
}
