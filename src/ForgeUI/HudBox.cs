using System.Globalization;

namespace ForgeUI;

/// <summary>
/// A box on the HUD or a menu, by its edges in that surface's units: left and bottom the low edges, right and top
/// the high ones.
/// </summary>
public readonly struct HudBox
{
    public HudBox(float left, float bottom, float right, float top)
    {
        Left = left;
        Bottom = bottom;
        Right = right;
        Top = top;
    }

    public float Left { get; }
    public float Bottom { get; }
    public float Right { get; }
    public float Top { get; }

    public float Width => Right - Left;
    public float Height => Top - Bottom;

    /// <summary>A number as messages show it: at most one decimal, with a point whatever the culture.</summary>
    internal static string N(float n) => n.ToString("0.#", CultureInfo.InvariantCulture);

    public override string ToString() => N(Left) + "," + N(Bottom) + " to " + N(Right) + "," + N(Top);
}
