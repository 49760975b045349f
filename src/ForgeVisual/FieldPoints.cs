using System;
using System.Collections.Generic;

namespace ForgeVisual;

/// <summary>
/// A grid of points filling a disc, for placing small particle systems across a field instead of at one point.
/// </summary>
internal static class FieldPoints
{
    /// <summary>
    /// Points filling a disc about the centre, laid on a triangular grid and kept nearest the centre, at most the cap.
    ///
    /// The grid pitch is whichever is larger of the requested spacing and the pitch that fits the cap in on a triangular packing of the disc's own area.
    ///
    /// The result is flat (x, z) pairs in one array of two floats per point.
    /// </summary>
    internal static float[] Disc(float radius, float spacing, int cap)
    {
        // Bad input gives a single point at the centre, never an empty array.
        if (!(radius > 0) || !(spacing > 0) || cap < 1)
            return new float[2];
        // 0.866 is the row height of a triangular grid per unit of pitch. For example, radius 2
        // and cap 10 give sqrt(12.57 / 8.66) ≈ 1.20, which beats a spacing of 0.5.
        float pitch = Math.Max(spacing, (float)Math.Sqrt(Math.PI * radius * radius / (0.866 * cap)));
        int rows = (int)(radius / (pitch * 0.866f)) + 1;
        int columns = (int)(radius / pitch) + 1;
        List<(float Measure, float X, float Z)> points = new();
        for (int r = -rows; r <= rows; r++)
            for (int c = -columns - 1; c <= columns + 1; c++)
            {
                // Odd rows shift by half a pitch. r & 1 is 1 for negative odd r too, so rows
                // alternate across zero. The extra column on each side covers that shift.
                float x = (c + (r & 1) * 0.5f) * pitch;
                float z = r * pitch * 0.866f;
                float d2 = x * x + z * z;
                if (d2 <= radius * radius)
                    points.Add((d2, x, z));
            }
        // The nearest points come first, so the cap trims the rim. Points at equal distance may
        // come in any order.
        points.Sort((a, b) => a.Measure.CompareTo(b.Measure));
        int n = Math.Min(cap, points.Count);
        float[] result = new float[n * 2];
        for (int i = 0; i < n; i++)
        {
            result[i * 2] = points[i].X;
            result[i * 2 + 1] = points[i].Z;
        }
        return result;
    }
}
