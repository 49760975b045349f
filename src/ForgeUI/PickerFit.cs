using System;

namespace ForgeUI;

/// <summary>The picker's scale and place in the lobby bar's pop-up room.</summary>
internal static class PickerFit
{
    /// <summary>
    /// The scale (never above 1) that fits the picker, from left to right in its window's units, into the room
    /// from low to high, and where the window goes to centre it there.
    /// </summary>
    internal static (float Scale, float X) Fit(float left, float right, float low, float high)
    {
        float width = right - left;
        float scale = width > 0f ? Math.Min(1f, (high - low) / width) : 1f;
        return (scale, (low + high) / 2f - (left + right) / 2f * scale);
    }
}
