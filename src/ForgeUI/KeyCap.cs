using System;
using UnityEngine;

namespace ForgeUI;

/// <summary>A key's name in a framed cap, as the loadout draws it.</summary>
internal static class KeyCap
{
    private const float Px = 14f;

    /// <summary>The cap's width: the key's text and 12 design px, at least 22.</summary>
    internal static float Width(HudCanvas canvas, string key) =>
        Math.Max(22f * canvas.Unit, canvas.TextWidth(key, Px, true) + 12f * canvas.Unit);

    /// <summary>A cap centred at (x, y): a frame and the key's name in it.</summary>
    internal static void Draw(HudCanvas canvas, float x, float y, float width, float height, string key, Color frame, Color ink)
    {
        canvas.Frame(x, y, width, height, 4f * canvas.Unit, frame);
        canvas.Text(key, x, y, Px, ink, HudAlign.Centre, true);
    }
}
