using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The compact loadout row's columns, from its right edge: the key cap at the edge, the name right
/// of the value column, and the value column from the row's left.
/// </summary>
internal static class CompactRow
{
    /// <summary>The row's plate, brightened by a reserve flash (0 to 1), and its hairline foot.</summary>
    internal static void Plate(HudCanvas canvas, float right, float cy, float width, float height, float flash, Color line)
    {
        var u = canvas.Unit;
        canvas.Plate(right - width / 2f, cy, width, height, 0f, UIKitColors.Faded(UIKitColors.Plate, 0.35f + 0.3f * flash));
        if (flash > 0f) canvas.Rect(right - width / 2f, cy, width, height, UIKitColors.Faded(UIKitColors.Cockpit, 0.18f * flash));
        canvas.Rect(right - width / 2f, cy - height / 2f + u / 2f, width, u, line);
    }

    /// <summary>The key cap's centre: at the row's right edge, 6 design px in.</summary>
    internal static float KeyCentre(float right, float keyWidth, float u) => right - 6f * u - keyWidth / 2f;

    /// <summary>Where the value column starts: 10 design px in from the row's left.</summary>
    internal static float ValueLeft(float right, float width, float u) => right - width + 10f * u;

    /// <summary>Where the name ends: left of the key cap, or of the edge when there is none.</summary>
    internal static float NameRight(float right, float keyWidth, float u) =>
        right - 6f * u - (keyWidth > 0f ? keyWidth + 8f * u : 0f);
}
