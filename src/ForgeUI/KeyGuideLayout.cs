using System;

namespace ForgeUI;

/// <summary>Packs a key guide's groups into columns.</summary>
internal static class KeyGuideLayout
{
    /// <summary>
    /// The column each group goes in, in order: a group starts a new column when it would take the
    /// current one past <paramref name="maxHeight"/>, while columns are left; after the last
    /// column they stack in it. Groups are <paramref name="gap"/> apart in a column.
    /// <paramref name="tallest"/> is the tallest column's height.
    /// </summary>
    internal static int[] Columns(float[] heights, float gap, float maxHeight, int maxColumns, out float tallest)
    {
        var assigned = new int[heights.Length];
        maxColumns = Math.Max(1, maxColumns);
        tallest = 0f;
        var column = 0;
        var height = 0f;
        for (var i = 0; i < heights.Length; i++)
        {
            var next = height > 0f ? height + gap + heights[i] : heights[i];
            // A group never starts a column empty-handed: the first in a column always goes in it.
            if (height > 0f && next > maxHeight && column < maxColumns - 1)
            {
                column++;
                next = heights[i];
            }
            height = next;
            assigned[i] = column;
            tallest = Math.Max(tallest, height);
        }
        return assigned;
    }
}
