using System;

namespace ForgeUI;

/// <summary>The alpha patterns the screen textures and glow sprites are drawn from.</summary>
internal static class ScreenPatterns
{
    /// <summary>
    /// An edge band: full at the screen edge (row 0) and falling off smoothly inward, softened at
    /// both ends along the edge.
    /// </summary>
    internal static float EdgeFlash(int x, int y, int width, int height)
    {
        var depth = height > 1 ? 1f - (float)y / (height - 1) : 1f;
        var along = width > 1 ? (float)x / (width - 1) : 0.5f;
        // The ends fade over the outer fifth on each side.
        var ends = Smooth(Math.Min(along, 1f - along) / 0.2f);
        return depth * depth * ends;
    }

    /// <summary>
    /// Interference: thin scan lines, stronger on some rows than others, fixed per row so the
    /// shader can slide them.
    /// </summary>
    internal static float Interference(float u, float v, int row)
    {
        var line = (row & 1) == 0 ? 1f : 0.35f;
        // A per-row hash decides how strong the row's streak is.
        var hash = Hash(row);
        var streak = hash > 0.85f ? 1f : hash * 0.5f;
        var fade = 1f - MathF.Abs(u - 0.5f) * 2f * (1f - streak);
        return Ease.Clamp01(line * streak * fade);
    }

    /// <summary>A band bright in the middle and soft to both edges; v runs 0 to 1 across it.</summary>
    internal static float GlowBand(float v) => Smooth(1f - MathF.Abs(v - 0.5f) * 2f);

    /// <summary>A ring of glow around a clear middle, over a square of 0 to 1.</summary>
    internal static float GlowRing(float u, float v)
    {
        var r = MathF.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)) * 2f;
        // Brightest at 0.8 of the radius, nothing at the middle and past the rim.
        return Smooth(1f - MathF.Abs(r - 0.8f) / 0.2f);
    }

    /// <summary>A soft round blob, full at the middle and nothing at the rim.</summary>
    internal static float GlowBlob(float u, float v)
    {
        var r = MathF.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)) * 2f;
        return Smooth(1f - r);
    }

    private static float Smooth(float x)
    {
        x = Ease.Clamp01(x);
        return x * x * (3f - 2f * x);
    }

    private static float Hash(int n)
    {
        unchecked
        {
            uint h = (uint)n * 2654435761u;
            h ^= h >> 15;
            h *= 2246822519u;
            h ^= h >> 13;
            return (h & 0xFFFFFF) / (float)0x1000000;
        }
    }
}
