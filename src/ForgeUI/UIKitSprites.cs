/*
 * Lazily creates and caches procedural UI sprites. Each property builds its sprite on first read
 * through NativeUi.Build, BuildTile or BuildSliced with an alpha function, then keeps returning
 * the same instance. Arrow sprites are cached per direction in dictionaries, and pie sprites per
 * step in arrays; WarmPies lets callers spread pie creation across several calls. The sprites are
 * white with only alpha varying, so their color comes from whatever tints them.
 */
using ForgeCore;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

public static class UIKitSprites
{
    /// <summary>
    /// Each field stays null until its property is first read, then holds the built sprite from
    /// then on.
    /// </summary>
    private static Sprite _pixel, _outline, _fade, _slant, _glowBand, _glowRing, _glowBlob;
    private static Sprite _chamfer, _chamferLine, _skew, _softBox, _softRing, _shade, _infinity, _cornerBand, _gear, _tick;
    private static Sprite _hatch;

    public static Sprite Pixel
    {
        // A fully opaque 4x4 texture at 4 ppu, giving a one-unit square.
        get => _pixel ??= NativeUi.Build("ForgeUI.Pixel", 4, 4, 4f, static (_, _) => 1f);
    }

    public static Sprite Outline
    {
        // Only the outermost pixels are opaque (column or row 0 and 31); the 30x30 interior is
        // transparent.
        get => _outline ??= NativeUi.Build("ForgeUI.Outline", 32, 32, 32f,
            static (x, y) => x < 1 || y < 1 || x > 30 || y > 30 ? 1f : 0f);
    }

    public static Sprite Fade
    {
        // A left-to-right ramp: column 0 is transparent, column 63 is opaque, and column 32 gives
        // 32/63 * 255, about 129.5, which rounds to 130.
        get => _fade ??= NativeUi.Build("ForgeUI.Fade", 64, 4, 64f, static (x, _) => x / 63f);
    }

    public static Sprite Slant
    {
        get => _slant ??= BuildSlant();
    }

    public static Sprite GlowBand
    {
        get => _glowBand ??= NativeUi.Build("ForgeUI.GlowBand", 4, 64, 4f,
            static (_, y) => ScreenPatterns.GlowBand(y / 63f));
    }

    public static Sprite GlowRing
    {
        get => _glowRing ??= NativeUi.Build("ForgeUI.GlowRing", 128, 128, 128f,
            static (x, y) => ScreenPatterns.GlowRing(x / 127f, y / 127f));
    }

    public static Sprite GlowBlob
    {
        get => _glowBlob ??= NativeUi.Build("ForgeUI.GlowBlob", 64, 64, 64f,
            static (x, y) => ScreenPatterns.GlowBlob(x / 63f, y / 63f));
    }

    internal static Sprite Shade
    {
        // Maps pixel centers to -1..1 on each axis. Alpha falls linearly from 1 at the center to 0
        // at radius 0.72 and beyond, so the corners are clear; radius 0.36 gives 0.5.
        get => _shade ??= NativeUi.Build("ForgeUI.Shade", 128, 128, 128f, static (x, y) =>
        {
            float nx = (x + 0.5f) / 64f - 1f, ny = (y + 0.5f) / 64f - 1f;
            return Math.Clamp(1f - MathF.Sqrt(nx * nx + ny * ny) / 0.72f, 0f, 1f);
        });
    }

    // A figure eight in a 96x48 box (2:1).
    public static Sprite Infinity
    {
        // At 48 ppu the 96x48 texture is 2 by 1 units; the shape receives pixel-center coordinates
        // in pixels.
        get => _infinity ??= NativeUi.Build("ForgeUI.Infinity", 96, 48, 48f,
            static (x, y) => ShapePatterns.Infinity(x + 0.5f, y + 0.5f));
    }

    public static Sprite CornerBand
    {
        get => _cornerBand ??= NativeUi.Build("ForgeUI.CornerBand", 32, 32, 32f, static (x, y) =>
        {
            // d is the pixel center's position along the diagonal, measured from the top-left
            // corner. The band lies between 8·√2 (11.31) and 16·√2 (22.63), each edge with a
            // half-pixel ramp. Pixel (10,25) gives d = 17/1.414 ≈ 12.02, inside the band, so alpha
            // is 1.
            float d = (x + 0.5f + (32f - (y + 0.5f))) / 1.41421356f;
            return Math.Clamp(d - 11.31370849f + 0.5f, 0f, 1f) * Math.Clamp(22.62741699f - d + 0.5f, 0f, 1f);
        });
    }

    // 45° stripes with 6 of every 16 pixels filled and a 16-pixel period, as a repeating tile.
    internal static Sprite Hatch
    {
        get => _hatch ??= NativeUi.BuildTile("ForgeUI.Hatch", 16,
            static (x, y) => ((x - y) % 16 + 16) % 16 < 6 ? 1f : 0f);
    }

    // Gear: filled circle with eight wide teeth, anti-aliased teeth and hole.
    public static Sprite Gear
    {
        get => _gear ??= NativeUi.Build("ForgeUI.Gear", 64, 64, 64f, static (x, y) =>
        {
            // dx and dy are offsets from the center in texture widths (-0.5..0.5). The outer
            // radius is 0.48 where cos(8θ) exceeds 0.3 and 0.38 elsewhere. Multiplying by 64 turns
            // widths into pixels, and +0.5 gives a one-pixel soft edge. The second factor cuts out
            // a hole of radius 0.17.
            float dx = (x + 0.5f) / 64f - 0.5f, dy = (y + 0.5f) / 64f - 0.5f;
            float r = MathF.Sqrt(dx * dx + dy * dy);
            return Math.Clamp(((MathF.Cos(MathF.Atan2(dy, dx) * 8f) > 0.3f ? 0.48f : 0.38f) - r) * 64f + 0.5f, 0f, 1f) *
                Math.Clamp((r - 0.17f) * 64f + 0.5f, 0f, 1f);
        });
    }

    // White checkmark: two thick strokes in a box.
    public static Sprite Tick
    {
        get => _tick ??= NativeUi.Build("ForgeUI.Tick", 48, 48, 48f, static (x, y) =>
        {
            // Maps the 48 px texture to a 12-unit grid. Pixels within one unit of either stroke
            // are opaque, which makes strokes about 8 px wide. (1 - d) * 4 converts units to
            // pixels for a one-pixel edge, so d = 1 gives 0.5.
            Vector2 p = new((x + 0.5f) / 4f, (y + 0.5f) / 4f);
            float d = Math.Min(
                Segment(p, new Vector2(1.5f, 6.5f), new Vector2(4.5f, 3.2f)),
                Segment(p, new Vector2(4.5f, 3.2f), new Vector2(10.5f, 9.5f)));
            return Math.Clamp((1f - d) * 4f + 0.5f, 0f, 1f);
        });
    }

    /// <summary>
    /// Projects p onto ab and clamps t to [0,1], so points beyond the ends measure to the endpoints
    /// and the strokes get round caps.
    /// </summary>
    private static float Segment(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        float t = Math.Clamp(Vector2.Dot(p - a, ab) / ab.sqrMagnitude, 0f, 1f);
        return (p - (a + ab * t)).magnitude;
    }

    internal static Sprite Chamfer
    {
        // A 64 px texture with 16 px borders at 16 ppu makes each corner one unit. Skew uses only
        // left and right borders, so it slices horizontally only. SoftBox and SoftRing use 28 px
        // borders at 14 ppu, giving two-unit corners.
        get => _chamfer ??= NativeUi.BuildSliced(
            "ForgeUI.Chamfer", 64, 16f, new Vector4(16, 16, 16, 16), ShapePatterns.ChamferFill);
    }

    internal static Sprite ChamferLine
    {
        get => _chamferLine ??= NativeUi.BuildSliced(
            "ForgeUI.ChamferLine", 64, 16f, new Vector4(16, 16, 16, 16), ShapePatterns.ChamferLine);
    }

    internal static Sprite Skew
    {
        get => _skew ??= NativeUi.BuildSliced(
            "ForgeUI.Skew", 64, 16f, new Vector4(16, 0, 16, 0), ShapePatterns.SkewFill);
    }

    internal static Sprite SoftBox
    {
        get => _softBox ??= NativeUi.BuildSliced(
            "ForgeUI.SoftBox", 64, 14f, new Vector4(28, 28, 28, 28), ShapePatterns.GlowFill);
    }

    internal static Sprite SoftRing
    {
        get => _softRing ??= NativeUi.BuildSliced(
            "ForgeUI.SoftRing", 64, 14f, new Vector4(28, 28, 28, 28), ShapePatterns.GlowRing);
    }

    private static Sprite BuildSlant()
    {
        const int W = 32, H = 16;
        Texture2D texture = new(W, H, TextureFormat.RGBA32, false) { name = "ForgeUI.Slant", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
        Color32[] pixels = new Color32[W * H];
        for (int y = 0; y < H; y++)
        {
            // Each row has 24 opaque pixels starting at shift, which runs from 8 at the bottom row
            // to 0 at the top. Row 7 gives 8 * (1 - 7/15) ≈ 4.27, which rounds to 4. Edges are
            // hard, with no antialiasing; ppu 1 makes the sprite 32 by 16 units.
            int shift = (int)Math.Round(8f * (1f - y / (float)(H - 1)));
            for (int x = 0; x < W; x++)
                pixels[y * W + x] = x >= shift && x < shift + 24 ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
        }
        Il2CppArrays.Upload(texture, pixels);
        texture.Apply(false, true);
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 1f);
        sprite.name = "ForgeUI.Slant";
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    /// <summary>
    /// Arrow caches filled triangles and ArrowGlyph caches shaft-and-head glyphs, each keyed by
    /// direction and built once.
    /// </summary>
    private static readonly Dictionary<ArrowDirection, Sprite> Arrows = [];
    private static readonly Dictionary<ArrowDirection, Sprite> Glyphs = [];

    // Directional arrow (shaft plus head) drawn with 4x4 supersampling on a 12-unit grid.
    public static Sprite ArrowGlyph(ArrowDirection direction)
    {
        if (Glyphs.TryGetValue(direction, out Sprite sprite))
            return sprite;

        sprite = NativeUi.Build("ForgeUI.ArrowGlyph" + direction, 64, 64, 64f, (x, y) =>
        {
            int covered = 0;
            for (int sy = 0; sy < 4; sy++)
                for (int sx = 0; sx < 4; sx++)
                {
                    // Each texel is split into 4x4 samples, and 0.1875 (12/64) maps pixels onto
                    // the 12-unit grid. The other directions are mapped into the Up frame: Down
                    // mirrors v, Left swaps the axes and mirrors, and any other value takes the
                    // swapped Right case.
                    float dx = (x + (sx + 0.5f) / 4f) * 0.1875f;
                    float dy = (y + (sy + 0.5f) / 4f) * 0.1875f;
                    (float u, float v) = direction switch
                    {
                        ArrowDirection.Up => (dx, dy),
                        ArrowDirection.Down => (dx, 12f - dy),
                        ArrowDirection.Left => (dy, 12f - dx),
                        _ => (dy, dx)
                    };
                    bool shaft = u >= 4.4f && u <= 7.6f && v >= 0.8f && v <= 6.5f;
                    // The head is a triangle with its tip at v = 11.2 and a half-width of 5.2 at v
                    // = 5.6. That base overlaps the shaft, which ends at 6.5, so no gap appears
                    // between them.
                    bool head = v >= 5.6f && v <= 11.2f && Math.Abs(u - 6f) <= (11.2f - v) / 5.6f * 5.2f;
                    if (shaft || head)
                        covered++;
                }
            return covered / 16f;
        });
        Glyphs[direction] = sprite;
        return sprite;
    }

    private static readonly Sprite[] DiscPies = new Sprite[49];
    private static readonly Sprite[] RingPies = new Sprite[49];

    // Pie sprites are cached per step (1-48) to keep bitmap inventory bounded.
    public static Sprite Pie(int step, bool ring = false)
    {
        // Steps outside 1..48 are clamped. Slot 0 of each 49-entry array is never used, so steps
        // index the arrays directly. The ref writes the new sprite straight back into the cache.
        step = Math.Clamp(step, 1, 48);
        ref Sprite cached = ref (ring ? RingPies : DiscPies)[step];
        return cached ??= BuildPie(step, ring);
    }

    // Builds up to count missing pies; returns true once every step is built.
    public static bool WarmPies(int count, bool ring = false)
    {
        // count is a budget of builds, and steps that are already cached do not use it. With
        // nothing cached, a count of 10 builds steps 1 to 10 and returns false.
        Sprite[] cache = ring ? RingPies : DiscPies;
        for (int s = 1; s <= 48; s++)
        {
            if (cache[s] != null) continue;
            if (count-- <= 0) return false;
            cache[s] = BuildPie(s, ring);
        }
        return true;
    }

    private static Sprite BuildPie(int step, bool ring)
    {
        // The filled angle is in radians, so step 12 is a quarter turn. Atan2(nx, ny) measures
        // from the top, increasing toward +x, so the pie grows clockwise from twelve o'clock. Step
        // 48 gives 2π and a full disc.
        float filled = step / 48f * MathF.PI * 2f;
        return NativeUi.Build("ForgeUI." + (ring ? "Ring" : "Disc") + step, 48, 48, 48f, (x, y) =>
        {
            int covered = 0;
            for (int sy = 0; sy < 3; sy++)
                for (int sx = 0; sx < 3; sx++)
                {
                    float nx = (x + (sx + 0.5f) / 3f) / 48f - 0.5f;
                    float ny = (y + (sy + 0.5f) / 3f) / 48f - 0.5f;
                    float r = MathF.Sqrt(nx * nx + ny * ny);
                    // Samples outside radius 0.5 are skipped; rings also skip samples inside
                    // radius 0.36. Each pixel averages 3x3 samples.
                    if (r > 0.5f || ring && r < 0.36f) continue;
                    float a = MathF.Atan2(nx, ny);
                    if (a < 0) a += MathF.PI * 2f;
                    if (a <= filled) covered++;
                }
            return covered / 9f;
        });
    }

    public static Sprite Arrow(ArrowDirection direction)
    {
        if (Arrows.TryGetValue(direction, out Sprite sprite))
            return sprite;

        // Vertices lie on a 12-unit grid, which the /4 maps from the 48 px texture. Winding
        // differs between directions, and Triangle's sign handling absorbs that.
        Vector2[] points = direction switch
        {
            ArrowDirection.Up => [new Vector2(6f, 11f), new Vector2(11f, 2f), new Vector2(1f, 2f)],
            ArrowDirection.Down => [new Vector2(1f, 10f), new Vector2(11f, 10f), new Vector2(6f, 1f)],
            ArrowDirection.Left => [new Vector2(1f, 6f), new Vector2(10f, 11f), new Vector2(10f, 1f)],
            _ => [new Vector2(2f, 11f), new Vector2(11f, 6f), new Vector2(2f, 1f)]
        };
        sprite = NativeUi.Build("ForgeUI.Arrow" + direction, 48, 48, 48f,
            (x, y) => NativeUi.Triangle(new Vector2((x + 0.5f) / 4f, (y + 0.5f) / 4f), points) * 4f + 0.5f);
        Arrows[direction] = sprite;
        return sprite;
    }
}
