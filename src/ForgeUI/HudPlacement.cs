namespace ForgeUI;

/// <summary>
/// Where a placed readout stands: a point on the screen (0 to 1 across and up), the box it takes
/// there in design pixels (1080 to the screen's height), and which point of the box stands on it
/// (0 to 1 across and up; a text is held against the side <see cref="AnchorX"/> leans to).
/// </summary>
public readonly struct HudPlacement
{
    public HudPlacement(float x, float y, float width, float height, float anchorX = 0.5f, float anchorY = 0.5f)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
        AnchorX = anchorX;
        AnchorY = anchorY;
    }

    public float X { get; }
    public float Y { get; }
    public float Width { get; }
    public float Height { get; }
    public float AnchorX { get; }
    public float AnchorY { get; }

    /// <summary>HUD units per design pixel on a strip of that half height.</summary>
    internal static float Unit(float halfHeight) => halfHeight > 0f ? halfHeight / 540f : 1f;

    /// <summary>The box about the strip's centre, on a strip of those half extents.</summary>
    internal HudBox Box(float halfWidth, float halfHeight)
    {
        var unit = Unit(halfHeight);
        float w = Width * unit, h = Height * unit;
        var (x, y) = ScreenMath.ViewportToHud(X, Y, halfWidth, halfHeight);
        var left = x - AnchorX * w;
        var bottom = y - AnchorY * h;
        return new HudBox(left, bottom, left + w, bottom + h);
    }
}
