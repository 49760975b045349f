using System;

namespace ForgeUI;

/// <summary>The shapes of a progress bar: a faint track, the fill, and once it is done a white flash fading out.</summary>
internal static class ProgressBar
{
    /// <summary>Writes the bar's shapes from its left edge, centred on y; how many were written.</summary>
    internal static int Build(HudShape[] shapes, float left, float y, float width, float height, float fill, HudColour colour, float doneAge, float now)
    {
        var n = 0;
        fill = Math.Clamp(fill, 0f, 1f);
        var alpha = 1f;
        var white = 0f;
        if (doneAge >= 0f)
        {
            // As the ring: a flash over the first 0.15 s, then a fade to nothing by 0.4 s.
            white = doneAge <= 0.15f ? 1f - doneAge / 0.15f : 0f;
            alpha = doneAge <= 0.15f ? 1f : 1f - Math.Clamp((doneAge - 0.15f) / 0.25f, 0f, 1f);
            fill = 1f;
        }
        shapes[n++] = Rect(left + width / 2f, y, width, height, colour.R, colour.G, colour.B, colour.A * 0.2f * alpha);
        if (fill > 0f)
        {
            var k = white * 0.85f;
            shapes[n++] = Rect(left + width * fill / 2f, y, width * fill, height,
                colour.R + (1f - colour.R) * k, colour.G + (1f - colour.G) * k, colour.B + (1f - colour.B) * k, colour.A * alpha);
        }
        return n;
    }

    private static HudShape Rect(float x, float y, float w, float h, float r, float g, float b, float a) =>
        new() { Kind = HudShapeKind.Rect, X = x, Y = y, W = w, H = h, R = r, G = g, B = b, A = a };
}
