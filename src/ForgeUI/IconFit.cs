using System;

namespace ForgeUI;

/// <summary>A picture's size in a box, keeping its shape.</summary>
internal static class IconFit
{
    /// <summary>The largest size of a picture of the given size that fits the box; the box itself when the picture has no size.</summary>
    internal static (float Width, float Height) Fit(float boxWidth, float boxHeight, float width, float height)
    {
        if (!(width > 0f) || !(height > 0f)) return (boxWidth, boxHeight);
        float scale = Math.Min(boxWidth / width, boxHeight / height);
        return (width * scale, height * scale);
    }
}
