using System;

namespace ForgeUI;

/// <summary>The cells of a lobby strip: the row's width shared evenly between its items.</summary>
internal static class LobbyStripLayout
{
    /// <summary>How wide each of count cells is in a row of a width.</summary>
    internal static float CellWidth(float width, int count) => width / Math.Max(1, count);

    /// <summary>The centre of cell i of a row starting at left.</summary>
    internal static float CellCentre(float left, float step, int i) => left + step * (i + 0.5f);
}
