namespace ForgeUI;

/// <summary>
/// Pixel patterns for the UI's generated artwork.
///
/// Kept as pure functions rather than textures because the thing under test
/// is the arithmetic, and a texture is where that arithmetic would end up.
/// Fills return the cover of a signed distance -- 1 from half a pixel inside,
/// 0 beyond half a pixel out, linear across the edge between.
/// </summary>
internal static class ShapePatterns
{
    public const int Size = 64;
    public const int Border = 16;
    public const float Line = 2f;

    public const int GlowSize = 64;
    public const int GlowBorder = 28;
    public const int GlowEdge = 14;

    private const float Sqrt2 = 1.4142135f;

    public const int InfinityWidth = 96;
    public const int InfinityHeight = 48;

    /// <summary>
    /// Distance to the nearest of the four sides and two 45° cuts, each cut taking Border pixels
    /// off both sides at the corners x=0,y=Size and x=Size,y=0. Dividing by Sqrt2 turns the
    /// diagonal offset into a perpendicular distance.
    /// </summary>
    public static float ChamferDistance(float x, float y) =>
        Math.Min(Math.Min(Math.Min(Math.Min(x, Size - x), Math.Min(y, Size - y)),
            (x + (Size - y) - Border) / Sqrt2),
            (Size - x + y - Border) / Sqrt2);

    public static float ChamferFill(float x, float y) => Cover(ChamferDistance(x, y));

    /// <summary>
    /// The chamfered outline, <see cref="Line"/> pixels wide, from the same
    /// distance as the fill so the two line up pixel for pixel.
    /// </summary>
    public static float ChamferLine(float x, float y)
    {
        float d = ChamferDistance(x, y);
        // The band from the edge to Line pixels inside. At depth 1 it is 1 - 0 = 1, and at depth 3
        // it is 1 - 1 = 0.
        return Math.Clamp(Cover(d) - Cover(d - Line), 0f, 1f);
    }

    public static float SkewFill(float x, float y)
    {
        // The left edge leans from x=0 at the bottom to x=Border at the top. The shape is always
        // 48 pixels wide, from integer Size * 3 / 4.
        var lean = y / Size * Border;
        var fromLeft = x - lean;
        var fromRight = Size * 3 / 4 + lean - x;
        return Cover(Math.Min(fromLeft, fromRight));
    }

    /// <summary>
    /// A figure-eight line centred in an <see cref="InfinityWidth"/> by
    /// <see cref="InfinityHeight"/> texture: the curve's value over its
    /// gradient approximates the distance to it.
    /// </summary>
    public static float Infinity(float x, float y)
    {
        var focus = 40.32f;
        var dx = x - InfinityWidth / 2f;
        var dy = y - InfinityHeight / 2f;
        var squared = dx * dx + dy * dy;
        // The lemniscate (x²+y²)² = a²(x²−y²), with lobes reaching focus pixels either side of the
        // centre.
        var curve = squared * squared - focus * focus * (dx * dx - dy * dy);
        var gradX = 4f * dx * squared - 2f * focus * focus * dx;
        var gradY = 4f * dy * squared + 2f * focus * focus * dy;
        var gradient = MathF.Sqrt(gradX * gradX + gradY * gradY);
        // The gradient vanishes at the crossing point, where the distance from the centre is used
        // instead to avoid dividing by zero.
        var distance = gradient < 0.001f ? MathF.Sqrt(squared) : Math.Abs(curve) / gradient;
        // Full cover out to about 2.17 pixels from the curve, and none beyond about 3.17.
        return Cover(2.6666667f - distance);
    }

    /// <summary>
    /// A square glow: 1 inside the square inset by <see cref="GlowEdge"/>,
    /// falling off outside it.
    /// </summary>
    public static float GlowFill(float x, float y)
    {
        var outside = GlowOutside(x, y);
        return outside <= 0 ? 1 : Falloff(outside);
    }

    /// <summary>
    /// The glow along the inset square's edge, falling off on both sides.
    /// </summary>
    public static float GlowRing(float x, float y) => Falloff(MathF.Abs(GlowOutside(x, y)));

    /// <summary>
    /// Signed distance from the square inset by <see cref="GlowEdge"/>:
    /// negative inside, rounded at the corners outside.
    /// </summary>
    private static float GlowOutside(float x, float y)
    {
        var dx = Math.Max(GlowEdge - x, x - (GlowSize - GlowEdge));
        var dy = Math.Max(GlowEdge - y, y - (GlowSize - GlowEdge));
        // Inside, the nearer edge gives a negative distance. Outside a corner, the Euclidean
        // distance rounds it.
        if (dx <= 0f && dy <= 0f) return Math.Max(dx, dy);
        return MathF.Sqrt(Math.Max(dx, 0f) * Math.Max(dx, 0f) + Math.Max(dy, 0f) * Math.Max(dy, 0f));
    }

    /// <summary>
    /// The distance falloff shared by the glows: a gaussian that reaches zero
    /// at <see cref="GlowEdge"/> pixels.
    /// </summary>
    private static float Falloff(float d)
    {
        var t = d / GlowEdge;
        // The (1 - t) factor forces an exact zero at GlowEdge. Halfway out, t = 0.5 gives e^-1 ×
        // 0.5 ≈ 0.18.
        return t >= 1 ? 0 : MathF.Exp(-4 * t * t) * (1 - t);
    }

    /// <summary>
    /// A distance of 0, exactly on the edge, covers half.
    /// </summary>
    private static float Cover(float d) => Math.Clamp(d + 0.5f, 0f, 1f);
}
