using System;

namespace ForgeUI;

/// <summary>
/// Where the lobby buttons go: rows under the APPAREL button, a column right of the player's panel and rows above
/// it. All in the APPAREL button's own space, with its pivot at 0, and in its units.
/// </summary>
internal static class LobbyLayout
{
    /// <summary>The gap between two buttons, across and between rows.</summary>
    internal const float Gap = 8f;

    /// <summary>Below this scale an area beside or above the panel counts as having no room.</summary>
    private const float MinScale = 0.6f;

    /// <summary>Below this share of their height the rows under APPAREL are not squeezed any further.</summary>
    private const float MinSquash = 0.6f;

    /// <summary>How far the last row in use of each area is filled, for Assign.</summary>
    private static readonly float[] Filled = new float[3];

    /// <summary>The areas a button is tried in after the one it asked for.</summary>
    private static readonly LobbyArea[] Fallback = { LobbyArea.Below, LobbyArea.Right, LobbyArea.Top };

    /// <summary>A button's width for its share of the APPAREL button's width, less the gaps between the shares.</summary>
    internal static float Width(LobbyWidth width, float button) => width switch
    {
        LobbyWidth.Half => (button - Gap) / 2f,
        LobbyWidth.Third => (button - 2f * Gap) / 3f,
        _ => button,
    };

    /// <summary>
    /// The rows right of the panel (down from its top to the floor, up to the right edge) or above it (up from
    /// its top to the ceiling, from its left to the right edge). Buttons shrink to fit the room across, down to
    /// <see cref="MinScale"/>; no room gives no rows.
    /// </summary>
    internal static LobbySpots Spots(LobbyArea area, HudBox button, HudBox panel, float floor, float ceiling, float rightEdge)
    {
        if (panel.Width <= 0f || panel.Height <= 0f || button.Width <= 0f || button.Height <= 0f) return default;
        bool right = area == LobbyArea.Right;
        float left = right ? panel.Right + Gap : panel.Left;
        float across = rightEdge - left;
        float scale = Math.Min(1f, across / button.Width);
        if (!(scale >= MinScale)) return default;
        float step = button.Height * scale + Gap;
        // Right: down from the panel's top; Top: up from just above it.
        float room = right ? Math.Min(panel.Top, ceiling) - floor : ceiling - (panel.Top + Gap);
        int rows = float.IsPositiveInfinity(room) ? int.MaxValue : (int)Math.Max(0f, Math.Floor((room + Gap) / step));
        if (rows == 0) return default;
        float startX = left - button.Left * scale;
        return right
            ? new LobbySpots(rows, across / scale, startX, Math.Min(panel.Top, ceiling) - button.Top * scale, -step, scale, 1f)
            : new LobbySpots(rows, across / scale, startX, panel.Top + Gap - button.Bottom * scale, step, scale, 1f);
    }

    /// <summary>
    /// The rows under the APPAREL button, as long as it is wide, a button's height and a gap apart; with a floor,
    /// rows rows (strips of them for the lobby strips) fitted above it, squeezed down to <see cref="MinSquash"/>
    /// and fewer when even that does not fit. <see cref="LobbySpots.Rows"/> counts the rows left for buttons.
    /// </summary>
    internal static LobbySpots Below(HudBox button, float floor, int rows, int strips)
    {
        float full = button.Height + Gap;
        float room = button.Bottom - floor;
        if (float.IsNegativeInfinity(floor) || rows <= 0 || room >= rows * full)
            return new LobbySpots(float.IsNegativeInfinity(floor) ? int.MaxValue : Math.Max(0, rows - strips),
                button.Width, 0f, -full, -full, 1f, 1f);
        float step = Math.Max(room, 0f) / rows;
        if (step < full * MinSquash)
        {
            step = full * MinSquash;
            rows = (int)Math.Floor(Math.Max(room, 0f) / step);
        }
        return new LobbySpots(Math.Max(0, rows - strips), button.Width, 0f, -step, -step, 1f, step / full);
    }

    /// <summary>
    /// Places count buttons in order: each in the first row of its wanted area with room left for its width, or
    /// of another area, or nowhere (area -1). Writes each one's area, row and offset from its row's start, and how
    /// many rows of each area were used.
    /// </summary>
    internal static void Assign(LobbyArea[] wanted, float[] widths, int count, LobbySpots[] spots,
        int[] area, int[] row, float[] offsets, int[] rowsUsed)
    {
        Array.Clear(rowsUsed, 0, rowsUsed.Length);
        var filled = Filled;
        Array.Clear(filled, 0, filled.Length);
        for (int i = 0; i < count; i++)
        {
            area[i] = -1;
            row[i] = 0;
            offsets[i] = 0f;
            if (TryPlace((int)wanted[i], i)) continue;
            foreach (var other in Fallback)
                if (other != wanted[i] && TryPlace((int)other, i)) break;
        }

        bool TryPlace(int a, int i)
        {
            var s = spots[a];
            float width = widths[i];
            if (s.Rows <= 0 || width > s.Length + 0.001f) return false;
            // The last row in use has room left; else a new row, while the area has one.
            if (rowsUsed[a] > 0 && filled[a] + Gap + width <= s.Length + 0.001f)
            {
                area[i] = a;
                row[i] = rowsUsed[a] - 1;
                offsets[i] = filled[a] + Gap;
                filled[a] += Gap + width;
                return true;
            }
            if (rowsUsed[a] >= s.Rows) return false;
            area[i] = a;
            row[i] = rowsUsed[a]++;
            offsets[i] = 0f;
            filled[a] = width;
            return true;
        }
    }
}
