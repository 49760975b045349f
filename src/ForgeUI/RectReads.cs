namespace ForgeUI;

using UnityEngine;

/// <summary>
/// A rectangle's edges, size and centre, read straight off its stored fields.
/// </summary>
internal static class RectReads
{
    internal static float Width(this Rect r) => r.m_Width;

    internal static float Height(this Rect r) => r.m_Height;

    internal static float XMin(this Rect r) => r.m_XMin;

    internal static float YMin(this Rect r) => r.m_YMin;

    /// <summary>
    /// For example, an XMin of 10 and a width of 30 give 40.
    /// </summary>
    internal static float XMax(this Rect r) => r.m_XMin + r.m_Width;

    internal static float YMax(this Rect r) => r.m_YMin + r.m_Height;

    /// <summary>
    /// The same rectangle has 10 + 30 × 0.5 = 25 as its centre.
    /// </summary>
    internal static float CenterX(this Rect r) => r.m_XMin + r.m_Width * 0.5f;

    internal static float CenterY(this Rect r) => r.m_YMin + r.m_Height * 0.5f;
}
