namespace ForgeUI;

using System;
using System.Collections.Generic;
using ForgeCore;
using UnityEngine;

/// <summary>
/// What a pool of screen panels is made from: each panel a rectangle of a fixed local size and
/// corner radius, drawn through one shader with seams. Driven per frame by a caller
/// (<c>ScreenPowerOn</c> is the forgeui one).
/// </summary>
internal sealed class ScreenPanelsSpec
{
    /// <summary>The shader.</summary>
    public Shader? Shader { get; init; }

    /// <summary>Each panel: {width, height, widening, radius}, in quad units.</summary>
    public IReadOnlyList<float[]> Panels { get; init; } = Array.Empty<float[]>();

    /// <summary>Each seam: {widening}.</summary>
    public IReadOnlyList<float[]> Seams { get; init; } = Array.Empty<float[]>();

    /// <summary>The shader's colour properties, set once.</summary>
    public IReadOnlyList<(string Name, Color Colour)> Colours { get; init; } = Array.Empty<(string, Color)>();

    /// <summary>The shader's state property.</summary>
    public string StateProperty { get; init; } = "_State";

    /// <summary>Seam line width.</summary>
    public float SeamPixels { get; init; } = 2.2f;

    /// <summary>The panel outline's width.</summary>
    public float OutlinePixels { get; init; } = 5f;

    /// <summary>The seam's colour: a near-black.</summary>
    public Color SeamColour { get; init; } = new(0.020f, 0.020f, 0.025f, 1f);

    /// <summary>A panel outline's alpha.</summary>
    public float OutlineAlpha { get; init; } = 0.45f;
}
