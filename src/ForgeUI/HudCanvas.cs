/*
 * Draws one HUD element each frame by reusing pooled Unity sprite renderers and TextMeshPro labels
 * instead of creating objects per frame. A frame runs Begin, then any number of draw calls, then
 * End. Begin resets each pool's used count and reads the element's glow, fringe, tilt and reveal
 * state. Each draw call claims the next piece of a pool and skips property writes when the piece's
 * stored snapshot already matches, and End draws the reveal overlay and hides pieces left
 * unclaimed. Bright colours add red and blue fringe copies and a soft glow copy in their own
 * pools. Text widths, truncations, font metrics and derived materials are cached, the last three
 * in static tables shared by every canvas.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace ForgeUI;

/// <summary>One HUD element's drawing surface, backed by pooled Unity objects.</summary>
public sealed class HudCanvas
{
    /// <summary>Face bit for the soft glow material.</summary>
    private const byte Soft = 0x40;
    /// <summary>Face bit for the outlined material.</summary>
    private const byte Outlined = 0x80;
    /// <summary>Face bit for the wide font family.</summary>
    private const byte Wide = 0x20;

    /// <summary>
    /// Null means the family comes from the element; see Font.
    /// </summary>
    private UIKitFont? _font;
    private readonly HudElement _hud;
    /// <summary>
    /// Each pool sorts at an order fixed in the constructor; main labels, their glow copies and
    /// their fringe copies live in separate pools so the copies can sort behind the text.
    /// </summary>
    private readonly Pool<TextMeshPro> _texts;
    private readonly Pool<TextMeshPro> _textGlows;
    private readonly Pool<TextMeshPro> _textFringes;
    private readonly Pool<SpriteRenderer> _rects;
    private readonly Pool<SpriteRenderer> _lines;
    private readonly Pool<SpriteRenderer> _cells;
    private readonly Pool<SpriteRenderer> _sprites;
    private readonly Pool<SpriteRenderer> _plates;
    private readonly Pool<SpriteRenderer> _forms;
    private readonly Pool<SpriteRenderer> _glows;
    private readonly Pool<SpriteRenderer> _fringes;
    /// <summary>
    /// The same pools as arrays, so resets and trims can loop over every sprite pool or every text
    /// pool.
    /// </summary>
    private readonly Pool<SpriteRenderer>[] _spritePools;
    private readonly Pool<TextMeshPro>[] _textPools;

    /// <summary>
    /// Effect strengths and the fringe offset in game units, recomputed by Begin each frame; a
    /// strength of zero turns that effect off.
    /// </summary>
    private float _glow;
    private float _glowRadius;
    private float _fringe;
    private float _fringeShift;
    /// <summary>
    /// Vertical scaling across the element's width, read by TiltAt; a flow of zero disables it.
    /// </summary>
    private float _tilt;
    private float _tiltWidth;
    private int _tiltFlow;
    /// <summary>
    /// True while the element's reveal animation runs; gates hiding, flashing and the overlay.
    /// </summary>
    private bool _revealing;
    /// <summary>
    /// Set only while RevealOverlay draws, so its own pieces are neither hidden by the sweep nor
    /// flashed.
    /// </summary>
    private bool _overlay;
    private float _revealAge;
    /// <summary>
    /// Sweep progress and lock flash strength for this frame, from HudReveal.
    /// </summary>
    private float _sweep;
    private float _lock;
    /// <summary>
    /// The revealed area's bounds, used for the sweep fronts and the corner brackets.
    /// </summary>
    private float _x0;
    private float _x1;
    private float _y0;
    private float _y1;
    private int _revealFlow;

    /// <summary>The text size, in design pixels, the outline width is authored for.</summary>
    private const float OutlinePx = 16f;

    /// <summary>The most entries a width or cut table holds before it is dropped.</summary>
    public const int MaxWidths = 1024;

    /// <summary>
    /// Looked up once for every canvas; the flag stops repeated lookups and repeated errors when
    /// the shader is absent.
    /// </summary>
    private static Shader _outlineShader;
    private static bool _outlineShaderAsked;

    /// <summary>
    /// Scratch buffer for ProgressBar.Build, which writes shapes here and returns how many it
    /// wrote.
    /// </summary>
    private readonly HudShape[] _shapes = new HudShape[20];
    /// <summary>
    /// Starts at -1 so the first Sync always rebuilds the pools against the element's current
    /// generation.
    /// </summary>
    private int _generation = -1;

    /// <summary>A multiplier on every colour's alpha.</summary>
    public float Alpha { get; set; } = 1f;

    /// <summary>The outline's colour, translucent black by default.</summary>
    public Color OutlineColour { get; set; } = new(0f, 0f, 0f, 0.6f);

    /// <summary>
    /// Measured widths keyed by text, font size after scaling, face key and tracking.
    /// </summary>
    private readonly Dictionary<(string, float, byte, float), float> _widths = new();
    /// <summary>
    /// Truncated strings keyed by text, design size, bold, available width and tracking; the key
    /// holds no face, so the table is cleared when the regular face key changes.
    /// </summary>
    private readonly Dictionary<(string, float, bool, float, float), string> _cut = new();
    /// <summary>
    /// Face key the cut table was filled under.
    /// </summary>
    private byte _cutFace;

    /// <summary>
    /// Sorting orders are offsets from layer. Plates sort 400 below rects; glows and fringes sit
    /// below plates by default, or between plates and rects when effectsOverPlates is set, with
    /// fringes 5 above glows either way. Rect, sprite and plate pools step each new piece one order
    /// higher so later draws cover earlier ones; the other pools share one order.
    /// </summary>
    public HudCanvas(HudElement hud, int rectOrder = -100, int lineOrder = -50, int cellOrder = -5, int spriteOrder = -20, int layer = 0, bool effectsOverPlates = false)
    {
        // The element supplies size, reveal and tilt state and creates every piece, so a canvas
        // cannot exist without one.
        _hud = hud ?? throw new ArgumentNullException(nameof(hud));
        _texts = new Pool<TextMeshPro>(layer, 0);
        // Text glows and fringes sort two and one below the main labels, so each copy lies behind
        // the text it doubles.
        _textGlows = new Pool<TextMeshPro>(layer - 2, 0);
        _textFringes = new Pool<TextMeshPro>(layer - 1, 0);
        _rects = new Pool<SpriteRenderer>(layer + rectOrder, 1);
        _lines = new Pool<SpriteRenderer>(layer + lineOrder, 0);
        _cells = new Pool<SpriteRenderer>(layer + cellOrder, 0);
        _sprites = new Pool<SpriteRenderer>(layer + spriteOrder, 1);
        _plates = new Pool<SpriteRenderer>(layer + rectOrder - 400, 1);
        _forms = new Pool<SpriteRenderer>(layer + lineOrder - 10, 0);
        _glows = new Pool<SpriteRenderer>(layer + rectOrder - (effectsOverPlates ? 50 : 450), 0);
        _fringes = new Pool<SpriteRenderer>(layer + rectOrder - (effectsOverPlates ? 45 : 445), 0);
        _spritePools = new[] { _rects, _lines, _cells, _sprites, _plates, _forms, _glows, _fringes };
        _textPools = new[] { _texts, _textGlows, _textFringes };
    }

    /// <summary>The font family; the element's own unless set here.</summary>
    public UIKitFont Font
    {
        get => _font ?? _hud.Font;
        set => _font = value;
    }

    /// <summary>
    /// Outline strength for text; any positive value outlines main labels, and LineWidth varies it
    /// with size when CapFace is set.
    /// </summary>
    public float Outline { get; set; }

    /// <summary>Extra letter spacing, as a share of the font size.</summary>
    public float Tracking { get; set; }

    /// <summary>
    /// Selects the wide variant of the font family when Hud.Faces has one.
    /// </summary>
    internal bool WideFaces { get; set; }

    /// <summary>
    /// When set, text sizes are scaled so capitals match this family's regular face, and outline
    /// widths vary with size.
    /// </summary>
    internal UIKitFont? CapFace { get; set; }

    /// <summary>
    /// Only takes effect with an outline: it picks a darker, softer underlay in the outline
    /// material.
    /// </summary>
    internal bool Shadowed { get; set; }

    /// <summary>Game units per design pixel; 1080 is the design height.</summary>
    public float Unit => _hud.HalfHeight > 0f ? _hud.HalfHeight / 540f : 1f;

    /// <summary>Clears every piece drawn last frame; call once before drawing the next.</summary>
    public bool Begin()
    {
        // Without a root there is nothing to draw into, so the caller must skip the frame.
        if (!Sync()) return false;
        // Pieces are not hidden here; pieces claimed again this frame are rewritten or skipped,
        // and End hides whatever stays unclaimed.
        _texts.Used = _textGlows.Used = _textFringes.Used = 0;
        _rects.Used = _lines.Used = _cells.Used = _sprites.Used = _plates.Used = _forms.Used = _glows.Used = _fringes.Used = 0;
        var now = ForgeCore.Frame.GameTime;
        var effects = _hud.Effects;
        // With effects off on the element, glow and fringe strengths are zero, which skips every
        // copy.
        _glow = effects ? UIKit.HudGlow.Effective(Plugin.Glow) : 0f;
        // At least half a unit, which keeps the glow radius, later divided by in Put, away from
        // zero.
        _glowRadius = Math.Max(0.5f, UIKit.HudGlow.Radius * Unit);
        _fringe = effects ? UIKit.HudFringe.Effective(Plugin.Fringe, now) : 0f;
        // Fringe offset in game units; 2 pixels with a boost of 1 at a half height of 540 gives 2
        // units.
        _fringeShift = UIKit.HudFringe.Pixels * UIKit.HudFringe.Boost(now) * Unit;
        _tilt = _hud.Tilt;
        _tiltFlow = _hud.FlowX;
        // At least 1, since TiltAt divides by it.
        _tiltWidth = Math.Max(1f, _hud.Slot.Width);
        // Reveal timing is measured from when the element was revealed.
        _revealAge = now - _hud.RevealedAt;
        _revealing = HudReveal.Running(_revealAge);
        if (_revealing)
        {
            _sweep = HudReveal.Sweep(_revealAge);
            _lock = HudReveal.Lock(_revealAge);
            _revealFlow = _hud.FlowX;
            var entry = _hud.Entry;
            // The reveal extent covers whichever is larger on each axis, the slot or what the
            // entry last drew.
            HudReveal.Extent(_revealFlow, Math.Max(_hud.Slot.Width, entry.DrawnWidth), out _x0, out _x1);
            HudReveal.Extent(_hud.FlowY, Math.Max(_hud.Slot.Height, entry.DrawnHeight), out _y0, out _y1);
        }
        return true;
    }

    /// <summary>
    /// Draws a sprite scaled to width by height game units and rotated by degrees, with fringe and
    /// glow copies when the colour is lit. A negative width or height mirrors it, and the glow
    /// keeps that sign while growing by twice the glow radius.
    /// </summary>
    public void Sprite(Sprite sprite, float x, float y, float width, float height, Color colour, float degrees = 0f)
    {
        // Tilt scales only the vertical position and height; x stays put.
        var tilt = TiltAt(x);
        y *= tilt;
        height *= tilt;
        Put(_sprites, sprite, Fit.Plain, x, y, width, height, degrees, 0f, colour);
        if (!Lit(colour)) return;
        if (_fringe > 0f)
        {
            Put(_fringes, sprite, Fit.Plain, x - _fringeShift, y, width, height, degrees, 0f, Tint(FringeRed, colour, _fringe));
            Put(_fringes, sprite, Fit.Plain, x + _fringeShift, y, width, height, degrees, 0f, Tint(FringeBlue, colour, _fringe));
        }
        if (_glow > 0f)
        {
            // Radius 3 and width -20 give a glow width of -26, mirrored like the sprite.
            var d = 2f * _glowRadius;
            Put(_glows, sprite, Fit.Plain, x, y, width + (d * Math.Sign(width)), height + (d * Math.Sign(height)), degrees, 0f, Faded(colour, _glow * 0.5f));
        }
    }

    /// <summary>One icon, scaled to fit its box while keeping its own proportions.</summary>
    public void Icon(Sprite sprite, float x, float y, float boxWidth, float boxHeight, Color colour)
    {
        // The sprite's own size in units; the scale set below is the fitted size divided by it.
        var drawn = sprite.bounds.size;
        var (width, height) = IconFit.Fit(boxWidth, boxHeight, drawn.x, drawn.y);
        // A non-positive fitted width means nothing is drawn.
        if (width <= 0f) return;
        var tilt = TiltAt(x);
        // A 2 by 1 unit sprite fitted to 40 by 20 is scaled 20 by 20.
        Put(_sprites, sprite, Fit.Plain, x, y * tilt, width / drawn.x, height / drawn.y * tilt, 0f, 0f, colour);
    }

    /// <summary>An axis-aligned rectangle, pivot at its centre, anchored to this element and scaled by it.</summary>
    public void Rect(float x, float y, float width, float height, Color colour)
    {
        var tilt = TiltAt(x);
        y *= tilt;
        height *= tilt;
        // The one-pixel sprite is stretched by scale, so width and height become its drawn size
        // directly.
        Put(_rects, UIKitSprites.Pixel, Fit.Plain, x, y, width, height, 0f, 0f, colour);
        // The glow uses the soft box sprite instead of the pixel.
        Effects(UIKitSprites.Pixel, Fit.Plain, x, y, width, height, 0f, 0f, colour, UIKitSprites.SoftBox);
    }

    /// <summary>A filled parallelogram that leans forward.</summary>
    public void Cell(float x, float y, float width, float height, Color colour)
    {
        var tilt = TiltAt(x);
        y *= tilt;
        height *= tilt;
        // The slanted sprite is scaled by width over 32 and height over 16; its fringe copies use
        // the same scaling, while its glow is a soft box sized in units.
        Put(_cells, UIKitSprites.Slant, Fit.Plain, x, y, width / 32f, height / OutlinePx, 0f, 0f, colour);
        if (!Lit(colour)) return;
        if (_fringe > 0f)
        {
            Put(_fringes, UIKitSprites.Slant, Fit.Plain, x - _fringeShift, y, width / 32f, height / OutlinePx, 0f, 0f, Tint(FringeRed, colour, _fringe));
            Put(_fringes, UIKitSprites.Slant, Fit.Plain, x + _fringeShift, y, width / 32f, height / OutlinePx, 0f, 0f, Tint(FringeBlue, colour, _fringe));
        }
        if (_glow > 0f) Glow(UIKitSprites.SoftBox, x, y, width, height, 0f, colour);
    }

    /// <summary>A filled box, with chamfered corners when <paramref name="cut"/> is positive.</summary>
    public void Plate(float x, float y, float width, float height, float cut, Color colour)
    {
        var tilt = TiltAt(x);
        y *= tilt;
        height *= tilt;
        // Without a cut the plate is a stretched pixel; plates, unlike rects, draw no effects.
        if (cut <= 0f)
        {
            Put(_plates, UIKitSprites.Pixel, Fit.Plain, x, y, width, height, 0f, 0f, colour);
            return;
        }
        // The cut is limited to half the shorter side: width 40, height 10 and cut 8 give a cut of
        // 5.
        Put(_plates, UIKitSprites.Chamfer, Fit.Cut, x, y, width, height, 0f, Math.Min(cut, Math.Min(width, height) / 2f), colour);
    }

    /// <summary>A box outline, with chamfered corners when <paramref name="cut"/> is positive.</summary>
    public void Frame(float x, float y, float width, float height, float cut, Color colour)
    {
        // Without a cut the frame is four 1.5-unit lines; Line applies tilt at each corner itself,
        // so y and height are not tilted here first.
        if (cut <= 0f)
        {
            var halfWidth = width / 2f;
            var halfHeight = height / 2f;
            Line(x - halfWidth, y - halfHeight, x + halfWidth, y - halfHeight, 1.5f, colour);
            Line(x + halfWidth, y - halfHeight, x + halfWidth, y + halfHeight, 1.5f, colour);
            Line(x + halfWidth, y + halfHeight, x - halfWidth, y + halfHeight, 1.5f, colour);
            Line(x - halfWidth, y + halfHeight, x - halfWidth, y - halfHeight, 1.5f, colour);
            return;
        }
        var tilt = TiltAt(x);
        y *= tilt;
        height *= tilt;
        cut = Math.Min(cut, Math.Min(width, height) / 2f);
        // A sliced outline sprite whose corners stay cut units wide at any box size.
        Put(_forms, UIKitSprites.ChamferLine, Fit.Cut, x, y, width, height, 0f, cut, colour);
        Effects(UIKitSprites.ChamferLine, Fit.Cut, x, y, width, height, 0f, cut, colour, UIKitSprites.SoftRing);
    }

    /// <summary>
    /// Fills a box with the sprite repeated in tiles of tile game units, in the line pool and
    /// without effects. Non-positive sizes draw nothing, which also keeps the division by tile in
    /// Put away from zero.
    /// </summary>
    internal void Tiled(Sprite sprite, float x, float y, float width, float height, float tile, Color colour)
    {
        if (width <= 0f || height <= 0f || tile <= 0f) return;
        var tilt = TiltAt(x);
        y *= tilt;
        height *= tilt;
        Put(_lines, sprite, Fit.Tile, x, y, width, height, 0f, tile, colour);
    }

    /// <summary>A filled parallelogram leaning <paramref name="lean"/> horizontal units forward at each end.</summary>
    public void Skew(float x, float y, float width, float height, float lean, Color colour)
    {
        // Leans under 0.01 units are drawn as a plain rectangle.
        if (MathF.Abs(lean) < 0.01f) { Rect(x, y, width, height, colour); return; }
        var tilt = TiltAt(x);
        y *= tilt;
        height *= tilt;
        // Limits the lean to half the width each way.
        lean = Math.Clamp(lean, -width / 2f, width / 2f);
        // Fit.Lean scales the sliced sprite by the lean on x and sets its width to width over the
        // lean's size: width 100 and lean 10 give scale 10 and size 10, spanning 100; a negative
        // lean mirrors the slant.
        Put(_forms, UIKitSprites.Skew, Fit.Lean, x, y, width, height, 0f, lean, colour);
        Effects(UIKitSprites.Skew, Fit.Lean, x, y, width, height, 0f, lean, colour, UIKitSprites.SoftBox);
    }

    /// <summary>A line between two points.</summary>
    public void Line(float x0, float y0, float x1, float y1, float thickness, Color colour)
    {
        // Each end is tilted at its own x, so a line across the element follows the tilt.
        y0 *= TiltAt(x0);
        y1 *= TiltAt(x1);
        var dx = x1 - x0;
        var dy = y1 - y0;
        var x = (x0 + x1) / 2f;
        var y = (y0 + y1) / 2f;
        // Half the thickness is added to the length: (0,0) to (3,4) with thickness 2 is 6 long.
        var length = MathF.Sqrt(dx * dx + dy * dy) + (thickness * 0.5f);
        // Radians to degrees; the example above turns by about 53.13 degrees.
        var degrees = MathF.Atan2(dy, dx) * 57.29578f;
        // The pixel is centred on the midpoint, stretched to length by thickness and turned.
        Put(_lines, UIKitSprites.Pixel, Fit.Plain, x, y, length, thickness, degrees, 0f, colour);
        Effects(UIKitSprites.Pixel, Fit.Plain, x, y, length, thickness, degrees, 0f, colour, UIKitSprites.SoftBox);
    }

    /// <summary>
    /// Draws text, vertically centred on <paramref name="y"/> and aligned at <paramref name="x"/>. Returns its
    /// advance width in game units so callers can lay out neighbours without measuring twice.
    /// </summary>
    public float Text(string text, float x, float y, float px, Color colour, HudAlign align = HudAlign.Left, bool bold = false)
    {
        y *= TiltAt(x);
        // The face key picks family, weight and wide variant; see Face.
        var face = Face(bold);
        // A known width of -1 makes PutText measure; the copies below reuse this width instead of
        // measuring again.
        var width = PutText(_texts, text, x, y, px, colour, align, face, -1f);
        // Empty or unlit text gets no effect copies.
        if (width <= 0f || !Lit(colour)) return width;
        if (_fringe > 0f)
        {
            PutText(_textFringes, text, x - _fringeShift, y, px, Tint(FringeRed, colour, _fringe), align, face, width);
            PutText(_textFringes, text, x + _fringeShift, y, px, Tint(FringeBlue, colour, _fringe), align, face, width);
        }
        if (_glow > 0f)
            PutText(_textGlows, text, x, y, px, Faded(colour, _glow * 0.6f), align, (byte)(face | Soft), width);
        return width;
    }

    /// <summary>
    /// Measures text in game units at a design size, using the cache when it can. Measuring borrows
    /// the next free main label without claiming it and clears its snapshot, so whoever claims it
    /// next rewrites every property. Returns 0 for null or empty text and while the element has no
    /// root.
    /// </summary>
    public float TextWidth(string text, float px, bool bold = false)
    {
        if (!Sync() || string.IsNullOrEmpty(text)) return 0f;
        var face = Face(bold);
        // Size in font units, after scaling to the design height and to the cap-height target.
        var size = _hud.Px(px) * CapScale(face);
        var key = (text, size, face, Tracking);
        if (_widths.TryGetValue(key, out var known)) return known;
        var label = Take(_texts);
        if (Math.Abs(label.fontSize - size) > 0.001f) label.fontSize = size;
        // Tracking is a share of the font size; TextMeshPro character spacing counts hundredths of
        // an em, hence times 100.
        label.characterSpacing = Tracking * 100f;
        // Measures with the plain face material and no outline.
        Apply(label, face, 0f, default, false);
        _texts.Last[_texts.Used] = default;
        // Drops the whole table once it holds MaxWidths entries, which bounds its size.
        if (_widths.Count >= MaxWidths) _widths.Clear();
        return _widths[key] = Width(label, text);
    }

    /// <summary>The most of <paramref name="text"/> that fits in <paramref name="width"/>, ending in an ellipsis; everything when it already fits.</summary>
    public string FitText(string text, float px, bool bold, float width)
    {
        // Text that fits, and null or empty text, comes back unchanged without touching the cut
        // table.
        if (string.IsNullOrEmpty(text) || TextWidth(text, px, bold) <= width) return text;
        var key = (text, px, bold, width, Tracking);
        var cutFace = Face(false);
        if (cutFace != _cutFace) { _cut.Clear(); _cutFace = cutFace; }
        if (_cut.TryGetValue(key, out var known)) return known;
        // Shortens one character at a time, measuring each prefix plus an ellipsis until one fits,
        // so a long text can take many measurements on a cache miss.
        var length = text.Length - 1;
        while (length > 0 && TextWidth(text.Substring(0, length) + "…", px, bold) > width) length--;
        if (_cut.Count >= MaxWidths) _cut.Clear();
        // If no prefix fits, the result is a lone ellipsis when that fits, else the empty string.
        return _cut[key] = length == 0 && TextWidth("…", px, bold) > width ? "" : text.Substring(0, length) + "…";
    }

    /// <summary>Lays <paramref name="text"/> out as wrapped lines into <paramref name="into"/>.</summary>
    public void Wrap(string text, float px, bool bold, float width, List<string> into) =>
        TextWrap.Lines(text, s => TextWidth(s, px, bold), width, int.MaxValue, into);

    /// <summary>Draws a progress bar for <paramref name="gauge"/>.</summary>
    public void Progress(ProgressGauge gauge, float left, float y, float width, float height, Color colour, float now)
    {
        // A hidden gauge draws nothing.
        if (!gauge.Visible) return;
        // The colour is copied into a HudColour for the shape builder; the built shapes then go
        // through Rect, Cell or Line like any other draw.
        var count = ProgressBar.Build(_shapes, left, y, width, height, gauge.Fill, new HudColour(colour.r, colour.g, colour.b, colour.a), gauge.DoneAge, now);
        Shapes(_shapes.AsSpan(0, count));
    }

    /// <summary>Draws <paramref name="gauge"/> as a pie ring, flashing white and fading out once it is done.</summary>
    public void Ring(ProgressGauge gauge, float x, float y, float diameter, Color colour, Color track, bool disc = false)
    {
        if (!gauge.Visible) return;
        // The track is a full 48-step pie; disc draws the pie solid instead of as a ring, by
        // negating the flag passed to Pie.
        if (track.a > 0f) Sprite(UIKitSprites.Pie(48, !disc), x, y, diameter, diameter, track);
        if (gauge.Running)
        {
            var step = gauge.PieStep;
            // While running, the pie shows PieStep steps; zero steps draws only the track.
            if (step > 0) Sprite(UIKitSprites.Pie(step, !disc), x, y, diameter, diameter, colour);
            return;
        }
        var age = gauge.DoneAge;
        // A negative done age draws nothing beyond the track.
        if (age < 0f) return;
        // For 0.15 seconds the colour flashes toward white and eases back, then fades out over
        // 0.25 seconds: at age 0.075 it is 42.5% white at full alpha, at 0.275 plain at half
        // alpha, and from 0.4 on invisible.
        var flash = age <= 0.15f ? 1f - (age / 0.15f) : 0f;
        var fade = age <= 0.15f ? 1f : 1f - Ease.Clamp01((age - 0.15f) / 0.25f);
        var shown = Color.Lerp(colour, Color.white, flash * 0.85f);
        Sprite(UIKitSprites.Pie(48, !disc), x, y, diameter, diameter, Faded(shown, fade));
    }

    /// <summary>Turns computed shapes into HUD sprites.</summary>
    public void Shapes(ReadOnlySpan<HudShape> shapes)
    {
        // Shapes carry their own colour; Rect and Cell read X, Y, W, H as a box, and every other
        // kind is a line from (X, Y) to (W, H) with thickness T.
        foreach (var shape in shapes)
        {
            var colour = new Color(shape.R, shape.G, shape.B, shape.A);
            switch (shape.Kind)
            {
                case HudShapeKind.Rect: Rect(shape.X, shape.Y, shape.W, shape.H, colour); break;
                case HudShapeKind.Cell: Cell(shape.X, shape.Y, shape.W, shape.H, colour); break;
                default: Line(shape.X, shape.Y, shape.W, shape.H, shape.T, colour); break;
            }
        }
    }

    /// <summary>Hides every piece not drawn this frame; call once after drawing.</summary>
    public void End()
    {
        // The overlay is drawn first so its pieces count as used and survive the trims.
        if (_revealing) RevealOverlay();
        // Every pool is trimmed, sprite and text alike, hiding pieces past its used count.
        Trim(_rects);
        Trim(_lines);
        Trim(_cells);
        Trim(_sprites);
        Trim(_plates);
        Trim(_forms);
        Trim(_glows);
        Trim(_fringes);
        Trim(_texts);
        Trim(_textGlows);
        Trim(_textFringes);
    }

    /// <summary>Grows every pool ahead of need, so a busy frame does not create pieces.</summary>
    public void Reserve()
    {
        // Does nothing while the element has no root.
        if (!Sync()) return;
        foreach (var pool in Sprites())
        {
            // Resetting the used count makes End hide every piece after padding.
            pool.Used = 0;
            Pad(pool);
        }
        foreach (var pool in Texts())
        {
            pool.Used = 0;
            // Each text pool grows by a quarter plus four: 12 labels become 19.
            var target = pool.Pieces.Count + (pool.Pieces.Count / 4) + 4;
            while (pool.Pieces.Count < target) AddText(pool);
        }
        // Leaves everything hidden; the next Begin starts from zero used.
        End();
    }

    /// <summary>Rebuilds every text label's mesh now.</summary>
    public void PrepareText()
    {
        // Forces a full mesh rebuild on every label in every text pool, shown or hidden.
        if (!Sync()) return;
        foreach (var pool in Texts())
            foreach (var label in pool.Pieces)
                label.ForceMeshUpdate(true, true);
    }

    /// <summary>Hides every piece.</summary>
    public void Clear()
    {
        // With nothing used, End hides every piece still shown.
        foreach (var pool in Sprites()) pool.Used = 0;
        foreach (var pool in Texts()) pool.Used = 0;
        End();
    }

    /// <summary>A vertical stack of cells filled to <paramref name="value"/>, in the warning colour below <paramref name="warnBelow"/>.</summary>
    public void CellGauge(float x, float y, float width, float height, int cells, float value, float warnBelow, Color colour, Color warn)
    {
        // A negative value draws nothing; values above 1 count as full.
        if (value < 0f) return;
        // At least one cell and at most 32.
        cells = Math.Clamp(cells, 1, 32);
        value = Math.Min(1f, value);
        // Gaps are a fifth of a cell: height 100 with 5 cells gives cells 17.24 high with centres
        // 20.69 apart, and the stack fills the height exactly.
        var cellHeight = height / (cells + ((cells - 1) * 0.2f));
        var pitch = cellHeight * 1.2f;
        // State 1 paints the fill in the warning colour and state 2 adds a red frame; other states
        // use the normal colour.
        var state = GaugeMath.CellState(value, warnBelow);
        var fill = state == 1 ? warn : colour;
        // Centre of the lowest cell, whose lower edge sits on the gauge's bottom edge.
        var bottom = y - (height / 2f) + (cellHeight / 2f);
        for (var i = 0; i < cells; i++)
        {
            // Segment gives how full cell i is: full cells take the fill colour, partial cells
            // fade from 25% to full alpha, and empty cells show a faint cockpit-coloured slot.
            var segment = GaugeMath.Segment(value, i, cells);
            Rect(x, bottom + (i * pitch), width, cellHeight,
                segment >= 1f ? fill : segment > 0f ? Faded(fill, 0.25f + (0.75f * segment)) : Faded(UIKitColors.Cockpit, 0.13f));
        }
        if (state == 2)
        {
            // The frame stands 0.4 cell heights out from the stack on every side.
            var margin = cellHeight * 0.4f;
            Frame(x, y, width + (2f * margin), height + (2f * margin), 0f, Faded(UIKitColors.Red, 0.95f));
        }
    }

    /// <summary>A labelled chip, optionally with an icon; returns its width.</summary>
    public float Chip(string text, float left, float y, Color fill, Color ink, Sprite icon = null)
    {
        // An icon pushes the text right from 15 to 34 design units; 15 more pads the right side.
        var indent = icon != null ? 34f : 15f;
        var width = TextWidth(text, OutlinePx, true) + indent + 15f;
        // The plate is 34 units tall with cut 8, centred half its width right of left.
        Plate(left + (width / 2f), y, width, 34f, 8f, fill);
        // The icon is 12 by 15, turned 25 degrees.
        if (icon != null) Sprite(icon, left + 18f, y, 12f, 15f, ink, 25f);
        // Chip text is always bold at the 16-unit design size.
        Text(text, left + indent, y, OutlinePx, ink, HudAlign.Left, true);
        return width;
    }

    /// <summary>A button laid out leftward from <paramref name="right"/>; returns whether it was clicked.</summary>
    public bool Button(ref float right, float y, string text, bool on, Color accent, bool enabled = true)
    {
        // Buttons stack from right to left: each call centres its button half a width left of
        // right, then moves right past it plus a 10-unit gap for the next call.
        var width = ButtonWidth(text);
        var x = right - (width / 2f);
        right -= width + 10f;
        if (!enabled)
        {
            // A disabled button draws a faint frame and dim label and never reports a click.
            Frame(x, y, width, 34f, 8f, Faded(UIKitColors.Line, 0.25f));
            Text(text, x, y, OutlinePx, UIKitColors.Dim, HudAlign.Centre, true);
            // The box still goes to HudPointer.Click, with false as its last argument; the result
            // is ignored.
            HudPointer.Click(_hud, x, y, width, 34f, false);
            return false;
        }
        var over = HudPointer.Hover(_hud, x, y, width, 34f);
        var down = HudPointer.PressedOn(_hud, x, y, width, 34f);
        // Filled with the accent when on, otherwise with the shade colour.
        Plate(x, y, width, 34f, 8f, on ? accent : UIKitColors.Shade);
        Pointed(x, y, width, 34f, 8f, accent, over, down, on, true);
        // Text brightens when the button is on or hovered.
        Text(text, x, y, OutlinePx, on || over ? UIKitColors.Bright : UIKitColors.Text, HudAlign.Centre, true);
        return HudPointer.Click(_hud, x, y, width, 34f, true);
    }

    /// <summary>Hover, press and selection highlights for a box.</summary>
    public void Pointed(float x, float y, float width, float height, float cut, Color accent, bool over, bool down, bool selected, bool rest = true)
    {
        // Pressing while over shows a stronger plate inset by one unit on each side; hovering
        // alone shows a fainter one, a little stronger when selected.
        if (down && over) Plate(x, y, width - 2f, height - 2f, cut, Faded(accent, 0.45f));
        else if (over) Plate(x, y, width, height, cut, Faded(accent, selected ? 0.25f : 0.18f));
        // Selected boxes edge in bright, or in text colour when hovered; otherwise hover or press
        // uses the accent, and rest a half-faded line colour.
        var edge = selected ? over ? UIKitColors.Text : UIKitColors.Bright : over || down ? accent : Faded(UIKitColors.Line, 0.5f);
        // With rest false an idle, unselected box draws no frame.
        if (rest || over || down || selected) Frame(x, y, width, height, cut, edge);
    }

    /// <summary>
    /// Bold text at 16 design units plus 18 units of padding on each side.
    /// </summary>
    public float ButtonWidth(string text) => TextWidth(text, OutlinePx, true) + 36f;

    /// <summary>
    /// Draws the reveal's sweep fronts and corner brackets on top of this frame's pieces, with
    /// _overlay set so Put and PutText neither hide nor flash them. End calls it while the reveal
    /// runs, after every regular draw.
    /// </summary>
    private void RevealOverlay()
    {
        _overlay = true;
        var unit = Unit;
        // Fronts show only while the sweep lies strictly between start and end.
        if (_sweep > 0f && _sweep < 1f)
        {
            // Front gives the sweep's x; a second front comes back in second, or NaN when there is
            // none.
            var front = HudReveal.Front(_revealFlow, _x0, _x1, _sweep, out var second);
            var middle = (_y0 + _y1) / 2f;
            // The thin line stands 12 design units taller than the band.
            var lineHeight = _y1 - _y0 + (12f * unit);
            Rect(front, middle, 28f * unit, _y1 - _y0, RevealBand);
            Rect(front, middle, 2.5f * unit, lineHeight, RevealLine);
            if (!float.IsNaN(second))
            {
                Rect(second, middle, 28f * unit, _y1 - _y0, RevealBand);
                Rect(second, middle, 2.5f * unit, lineHeight, RevealLine);
            }
        }
        // Bracket alpha follows the lock value while it is positive and is full otherwise.
        var strength = _lock > 0f ? _lock : 1f;
        // Brackets move out from the extent by Burst times ten design units.
        var burst = HudReveal.Burst(_revealAge) * 10f * unit;
        var left = _x0 - burst;
        var right = _x1 + burst;
        var bottom = _y0 - burst;
        var top = _y1 + burst;
        // Arms grow with Trace toward 35% of the shorter side, plus two units.
        var arm = (Math.Min(right - left, top - bottom) * 0.35f * HudReveal.Trace(_revealAge)) + (2f * unit);
        var colour = new Color(RevealBracket.r, RevealBracket.g, RevealBracket.b, RevealBracket.a * strength);
        var thick = 2f * unit;
        // The signs point each corner's arms into the box.
        Bracket(left, bottom, 1f, 1f, arm, thick, colour);
        Bracket(right, bottom, -1f, 1f, arm, thick, colour);
        Bracket(left, top, 1f, -1f, arm, thick, colour);
        Bracket(right, top, -1f, -1f, arm, thick, colour);
        _overlay = false;
    }

    /// <summary>
    /// One corner: a horizontal and a vertical arm of length arm from (x, y), heading in the
    /// directions of sx and sy.
    /// </summary>
    private void Bracket(float x, float y, float sx, float sy, float arm, float thick, Color colour)
    {
        Line(x, y, x + (sx * arm), y, thick, colour);
        Line(x, y, x, y + (sy * arm), thick, colour);
    }

    /// <summary>
    /// While revealing, a span stays hidden until the sweep has passed some of it; overlay pieces
    /// are never hidden.
    /// </summary>
    private bool Hidden(float left, float right) =>
        _revealing && !_overlay && HudReveal.Passed(_revealFlow, _x0, _x1, _sweep, left, right) <= 0f;

    /// <summary>
    /// Pulls each channel toward white by 85% of the lock strength and keeps alpha: with lock 1,
    /// red 0.2 becomes 0.88. Applies only while revealing, outside the overlay, to lit colours with
    /// a positive lock.
    /// </summary>
    private Color Flashed(Color c)
    {
        if (_revealing && !_overlay && !(_lock <= 0f) && Lit(c))
            return new Color(c.r + ((1f - c.r) * _lock * 0.85f), c.g + ((1f - c.g) * _lock * 0.85f), c.b + ((1f - c.b) * _lock * 0.85f), c.a);
        return c;
    }

    /// <summary>
    /// Height factor at x: 1 plus tilt times how far x lies from the flow side, as a share of the
    /// slot width clamped to 0..1. With tilt 0.1, width 200, positive flow and x 50, distance 150
    /// gives 1.075.
    /// </summary>
    private float TiltAt(float x)
    {
        if (_tilt == 0f || _tiltFlow == 0) return 1f;
        var distance = _tiltFlow > 0 ? _tiltWidth - x : x + _tiltWidth;
        return 1f + (_tilt * Math.Clamp(distance / _tiltWidth, 0f, 1f));
    }

    /// <summary>
    /// Adds the fringe pair and glow for a shape already placed, unless its colour is unlit; glow
    /// names the soft sprite used for the glow copy.
    /// </summary>
    private void Effects(Sprite sprite, Fit fit, float x, float y, float w, float h, float degrees, float cut, Color colour, Sprite glow)
    {
        if (!Lit(colour)) return;
        if (_fringe > 0f)
        {
            Put(_fringes, sprite, fit, x - _fringeShift, y, w, h, degrees, cut, Tint(FringeRed, colour, _fringe));
            Put(_fringes, sprite, fit, x + _fringeShift, y, w, h, degrees, cut, Tint(FringeBlue, colour, _fringe));
        }
        if (_glow > 0f) Glow(glow, x, y, w, h, degrees, colour);
    }

    /// <summary>
    /// Draws the soft sprite sliced with the glow radius as its border, sized to the shape plus the
    /// radius on each side and faded to half the glow strength. Width and height lose their sign,
    /// so glows are never mirrored.
    /// </summary>
    private void Glow(Sprite soft, float x, float y, float w, float h, float degrees, Color colour)
    {
        var radius = _glowRadius;
        Put(_glows, soft, Fit.Cut, x, y, Math.Abs(w) + (2f * radius), Math.Abs(h) + (2f * radius), degrees, radius, Faded(colour, _glow * 0.5f));
    }

    /// <summary>
    /// Effects go only to visible, fairly bright colours: alpha above 0.02 and some channel above
    /// 0.35, so grey 0.3 at full alpha gets none.
    /// </summary>
    private static bool Lit(Color c) => c.a > 0.02f && Math.Max(c.r, Math.Max(c.g, c.b)) > 0.35f;

    private static Color Faded(Color c, float share) => new(c.r, c.g, c.b, c.a * share);

    /// <summary>
    /// Multiplies the tint into the colour and scales alpha by share.
    /// </summary>
    private static Color Tint(Color tint, Color c, float share) => new(tint.r * c.r, tint.g * c.g, tint.b * c.b, c.a * share);

    /// <summary>
    /// Claims the next piece of pool and sets it to draw sprite at (x, y) with the given size,
    /// rotation and fit, writing Unity properties only when the snapshot differs or the piece was
    /// just revived. Pieces the reveal sweep has not reached are not claimed at all.
    /// </summary>
    private void Put(Pool<SpriteRenderer> pool, Sprite sprite, Fit fit, float x, float y, float w, float h, float degrees, float cut, Color colour)
    {
        // A negative Alpha counts as zero.
        if (Alpha < 1f) colour.a *= Math.Max(0f, Alpha);
        if (_revealing)
        {
            // The hidden test uses the horizontal span only, ignoring rotation.
            var half = Math.Abs(w) / 2f;
            if (Hidden(x - half, x + half)) return;
            // Plates keep their colour during the lock flash; every other sprite pool flashes.
            if (pool != _plates) colour = Flashed(colour);
        }
        var renderer = Take(pool, sprite);
        var index = pool.Used++;
        // A piece woken from sleep is reactivated and its snapshot cleared.
        var revived = Revive(renderer, pool, index);
        var last = pool.Last[index];
        // A non-null Text marks a stored snapshot, since a default one holds null; sprite
        // snapshots store an empty string for this.
        if (!revived && last.Text != null && ForgeCore.NativeObjects.Same(last.Sprite, sprite) && last.A == x && last.B == y && last.C == w && last.D == h
            && last.E == degrees && last.F == cut && last.R == colour.r && last.G == colour.g && last.Bl == colour.b && last.Al == colour.a)
            return;
        pool.Last[index] = new Last { A = x, B = y, C = w, D = h, E = degrees, F = cut, R = colour.r, G = colour.g, Bl = colour.b, Al = colour.a, Text = "", Sprite = sprite };
        // The sprite is assigned only when it changed or the piece was revived.
        if (!ForgeCore.NativeObjects.Same(last.Sprite, sprite) || revived) renderer.sprite = sprite;
        var transform = renderer.transform;
        transform.localPosition = new Vector3(x, y, 0f);
        // No rotation uses the identity instead of building a quaternion.
        transform.localRotation = degrees == 0f ? Quaternion.identity : Quaternion.Euler(0f, 0f, degrees);
        switch (fit)
        {
            // Cut: a sliced sprite scaled by cut with its size in those units, so borders scale
            // with cut: width 40, height 20, cut 5 give size 8 by 4.
            case Fit.Cut:
                if (renderer.drawMode != SpriteDrawMode.Sliced) renderer.drawMode = SpriteDrawMode.Sliced;
                transform.localScale = new Vector3(cut, cut, 1f);
                renderer.size = new Vector2(w / cut, h / cut);
                break;
            // Lean: the x scale carries the lean and its sign; height is not scaled.
            case Fit.Lean:
                if (renderer.drawMode != SpriteDrawMode.Sliced) renderer.drawMode = SpriteDrawMode.Sliced;
                transform.localScale = new Vector3(cut, 1f, 1f);
                renderer.size = new Vector2(w / Math.Abs(cut), h);
                break;
            // Tile: tiled mode in tile-sized units, so width over tile tiles fit across.
            case Fit.Tile:
                if (renderer.drawMode != SpriteDrawMode.Tiled) renderer.drawMode = SpriteDrawMode.Tiled;
                transform.localScale = new Vector3(cut, cut, 1f);
                renderer.size = new Vector2(w / cut, h / cut);
                break;
            // Plain: simple mode, where the scale is the size.
            default:
                if (renderer.drawMode != SpriteDrawMode.Simple) renderer.drawMode = SpriteDrawMode.Simple;
                transform.localScale = new Vector3(w, h, 1f);
                break;
        }
        renderer.color = colour;
    }

    /// <summary>
    /// Claims the next label of pool, lays text out at x, y with the given alignment, face and
    /// colour, and returns its width in game units; a knownWidth of zero or more skips measuring.
    /// An unchanged label returns its stored width without writes, except during a reveal or while
    /// partly typed.
    /// </summary>
    private float PutText(Pool<TextMeshPro> pool, string text, float x, float y, float px, Color colour, HudAlign align, byte face, float knownWidth)
    {
        // Only main labels outline, never soft ones; fringe and glow copies stay plain.
        if (Outline > 0f && (face & Soft) == 0 && pool == _texts) face |= Outlined;
        var outlined = (face & Outlined) != 0;
        if (Alpha < 1f) colour.a *= Math.Max(0f, Alpha);
        var shadow = Shadowed && outlined;
        // Adds 100000 for shadowed outlines so a shadowed outline does not compare equal to an
        // unshadowed one of the same colour.
        var outlineKey = outlined ? OutlineKey + (shadow ? 100000f : 0f) : 0f;
        var lineWidth = outlined ? LineWidth(px) : 0f;
        var label = Take(pool);
        var index = pool.Used++;
        // Wake reports a slept label, which is turned back on and treated as having no snapshot.
        var woke = pool.Activity.Wake(index);
        if (woke) label.gameObject.SetActive(true);
        var last = woke ? default : pool.Last[index];
        // Compares by reference first, then by ordinal content.
        var sameText = last.Text != null && (ReferenceEquals(last.Text, text) || string.Equals(last.Text, text, StringComparison.Ordinal));
        // During a reveal every label is rewritten, since its visible characters and flash change
        // each frame.
        if (!_revealing && !woke && sameText && last.Typed == 0 && last.A == x && last.B == y && last.C == px
            && last.R == colour.r && last.G == colour.g && last.Bl == colour.b && last.Al == colour.a
            && last.Align == (byte)align && last.Face == face && last.E == lineWidth && last.F == outlineKey && last.T == Tracking)
            return last.D;
        // SetText is called only when the text changed.
        if (!sameText) label.SetText(text, true);
        var size = _hud.Px(px) * CapScale(face);
        var resized = Math.Abs(label.fontSize - size) > 0.001f;
        if (resized) label.fontSize = size;
        var spacing = Tracking * 100f;
        if (label.characterSpacing != spacing) label.characterSpacing = spacing;
        // The material is reapplied only when face, outline width or outline key changed.
        if (last.Face != face || last.E != lineWidth || last.F != outlineKey) Apply(label, face, lineWidth, OutlineColour, shadow);
        // Labels always stay left-aligned with a left-middle pivot; alignment is done by computing
        // left below.
        if (label.alignment != TextAlignmentOptions.MidlineLeft) label.alignment = TextAlignmentOptions.MidlineLeft;
        if (label.rectTransform.pivot.x != 0f) label.rectTransform.pivot = new Vector2(0f, 0.5f);
        // Width comes from the caller, else from the snapshot when text, size, face and tracking
        // match, else from a fresh measurement.
        var width = knownWidth >= 0f ? knownWidth
            : sameText && !resized && last.C == px && last.Face == face && last.T == Tracking ? last.D
            : Width(label, text);
        // Centre puts half the width left of x, Left starts at x, and any other alignment ends at
        // x.
        var left = align switch
        {
            HudAlign.Centre => x - (width / 2f),
            HudAlign.Left => x,
            _ => x - width,
        };
        var typed = 0;
        var visible = int.MaxValue;
        if (_revealing && !_overlay)
        {
            var passed = HudReveal.Passed(_revealFlow, _x0, _x1, _sweep, left, left + width);
            if (passed < 1f)
            {
                // Shows the share of characters the sweep has passed, rounded up: 10 characters at
                // 0.35 passed shows 4.
                visible = (int)MathF.Ceiling(text.Length * passed);
                // A nonzero Typed keeps the label from being skipped on a later frame, so its
                // visible count is rewritten.
                typed = visible + 1;
            }
            colour = Flashed(colour);
        }
        // int.MaxValue shows every character.
        if (label.maxVisibleCharacters != visible) label.maxVisibleCharacters = visible;
        pool.Last[index] = new Last
        {
            A = x, B = y, C = px, D = width, E = lineWidth, F = outlineKey, R = colour.r, G = colour.g, Bl = colour.b, Al = colour.a,
            Align = (byte)align, Face = face, Text = text, Typed = typed, T = Tracking,
        };
        // The label is lowered by Lift times the font size so its capitals centre on y.
        label.transform.localPosition = new Vector3(left, y - (Lift(label.font) * size), 0f);
        label.color = colour;
        return width;
    }

    /// <summary>How far to shift a label so its capitals sit centred on the line, as a share of the font size.</summary>
    private static float Lift(TMP_FontAsset font)
    {
        // A null font gets no shift; results are cached per native font pointer across canvases.
        if (font == null) return 0f;
        var pointer = font.Pointer;
        if (Lifts.TryGetValue(pointer, out var lift)) return lift;
        var info = font.faceInfo;
        // Midpoint of the cap line minus the midpoint of ascent and descent, over the point size;
        // 0 when the point size is not positive.
        lift = info.pointSize > 0f ? ((info.capLine * 0.5f) - ((info.ascentLine + info.descentLine) * 0.5f)) / info.pointSize : 0f;
        Lifts[pointer] = lift;
        return lift;
    }

    /// <summary>The outline width for a text size, rounded so nearby sizes share a material.</summary>
    private float LineWidth(float px)
    {
        // Without CapFace, or for a non-positive size, the outline is used as set.
        if (!CapFace.HasValue || px <= 0f) return Outline;
        // Scales inversely from the 16-unit design size and rounds to steps of 0.02, kept between
        // the smaller of 0.04 and 1.5 times Outline, and 1.5 times Outline: with Outline 0.2, size
        // 32 gives 0.1 and size 8 hits the 0.3 cap.
        return Math.Clamp(MathF.Round(Outline * OutlinePx / px / 0.02f) * 0.02f, Math.Min(0.04f, Outline * 1.5f), Outline * 1.5f);
    }

    /// <summary>How much to scale a face so its capitals match those of <see cref="CapFace"/>.</summary>
    private float CapScale(byte face)
    {
        // Without CapFace there is no scaling.
        if (CapFace is not { } capFace) return 1f;
        var own = Cap(FontOf(face));
        var target = Cap(Hud.Faces(capFace, WideFaces)?.Regular);
        // Unknown or zero cap heights leave the size alone.
        if (!(own > 0f) || !(target > 0f)) return 1f;
        // A face whose caps are 0.6 of its size, matched to a target of 0.72, grows by 1.2.
        return target / own;
    }

    /// <summary>
    /// Decodes a face key into its font asset: strips the three flag bits and subtracts one, then
    /// reads the family from index over 2 and bold from the low bit. Falls back to the game face
    /// when the family has no set.
    /// </summary>
    private static TMP_FontAsset FontOf(byte face)
    {
        var index = (face & ~(Soft | Outlined | Wide)) - 1;
        var set = Hud.Faces((UIKitFont)(byte)(index / 2), (face & Wide) != 0);
        if (set == null) return Hud.GameFace;
        return (index & 1) != 1 ? set.Regular : set.Bold;
    }

    /// <summary>
    /// Cap height as a share of the point size, cached per native font pointer; 0 for a null font
    /// or a non-positive point size.
    /// </summary>
    private static float Cap(TMP_FontAsset font)
    {
        if (font == null) return 0f;
        if (Caps.TryGetValue(font.Pointer, out var cap)) return cap;
        var info = font.faceInfo;
        cap = info.pointSize > 0f ? info.capLine / info.pointSize : 0f;
        Caps[font.Pointer] = cap;
        return cap;
    }

    /// <summary>The face key for the current font: one plus twice the family, plus one for bold, plus the wide bit.</summary>
    private byte Face(bool bold)
    {
        // Families without faces encode as family 0.
        var hasFaces = Hud.Faces(Font, WideFaces) != null;
        var family = hasFaces ? (byte)Font : 0;
        // Family 2, bold and wide gives 1 + 4 + 1 + 0x20 = 38. The family and bold part must stay
        // below 0x20 to keep clear of the flag bits, which holds for every family up to 14.
        return (byte)(1 + (2 * family) + (bold ? 1 : 0) + (hasFaces && WideFaces ? Wide : 0));
    }

    /// <summary>
    /// Folds the outline colour into one number used only to notice colour changes between frames.
    /// </summary>
    private float OutlineKey => (OutlineColour.r * 1000f) + (OutlineColour.g * 100f) + (OutlineColour.b * 10f) + OutlineColour.a;

    /// <summary>
    /// Sets a label's font and shared material from a face key: soft faces get the glow material,
    /// outlined faces the outline material for the width, colour and shadow. Without a family set
    /// it falls back to the game face and makes bold with a font style.
    /// </summary>
    private static void Apply(TextMeshPro label, byte face, float outline, Color outlineColour, bool shadow = false)
    {
        var soft = (face & Soft) != 0;
        var outlined = (face & Outlined) != 0;
        var index = (face & ~(Soft | Outlined | Wide)) - 1;
        var bold = (index & 1) == 1;
        var set = Hud.Faces((UIKitFont)(byte)(index / 2), (face & Wide) != 0);
        var font = set != null ? bold ? set.Bold : set.Regular : Hud.GameFace;
        if (font != null)
        {
            // For the game face, the game's material is preferred when there is one.
            var material = set == null ? Hud.GameMaterial ?? font.material : font.material;
            if (soft) material = SoftMaterial(material);
            else if (outlined) material = OutlineMaterial(material, outline, outlineColour, shadow);
            label.font = font;
            label.fontSharedMaterial = material;
        }
        // Family fonts carry their weight in the asset, so their style stays Normal.
        var style = set == null && bold ? FontStyles.Bold : FontStyles.Normal;
        if (label.fontStyle != style) label.fontStyle = style;
    }

    /// <summary>
    /// Returns the glow copy of a material, made once per source and rebuilt if Unity destroyed it.
    /// The copy is hidden and not saved, and is dilated and softened with its underlay cleared
    /// where the shader has those properties.
    /// </summary>
    private static Material SoftMaterial(Material source)
    {
        // -1 marks the soft variant in the shared table, beside the outline hashes.
        var key = (source.Pointer, -1);
        if (Variants.TryGetValue(key, out var known) && known != null && !known.WasCollected) return known;
        var material = new Material(source)
        {
            name = source.name + " (ForgeUI glow)",
            hideFlags = HideFlags.HideAndDontSave,
        };
        if (material.HasProperty("_FaceDilate")) material.SetFloat("_FaceDilate", 0.35f);
        if (material.HasProperty("_OutlineSoftness")) material.SetFloat("_OutlineSoftness", 0.75f);
        if (material.HasProperty("_UnderlayColor")) material.SetColor("_UnderlayColor", Color.clear);
        Variants[key] = material;
        return material;
    }

    /// <summary>
    /// Returns the outlined copy of a material for one width, colour and shadow setting, cached
    /// like SoftMaterial. It switches the copy to the distance field shader when found and turns on
    /// the outline and, where supported, a centred underlay.
    /// </summary>
    private static Material OutlineMaterial(Material source, float width, Color colour, bool shadow)
    {
        var key = (source.Pointer, HashCode.Combine(width, colour.r, colour.g, colour.b, colour.a, shadow));
        if (Variants.TryGetValue(key, out var known) && known != null && !known.WasCollected) return known;
        var material = new Material(source)
        {
            name = source.name + " (ForgeUI outline)",
            hideFlags = HideFlags.HideAndDontSave,
        };
        // The shader is looked up on the first outline material only, and the error about its
        // absence is raised once.
        if (!_outlineShaderAsked)
        {
            _outlineShaderAsked = true;
            _outlineShader = Shader.Find("TextMeshPro/Distance Field");
            if (_outlineShader == null)
                Plugin.Error("ui-hud-text-material-has-no-outline", "The game has no 'TextMeshPro/Distance Field' shader; HUD texts are drawn without an outline.");
        }
        if (_outlineShader != null) material.shader = _outlineShader;
        if (material.HasProperty("_OutlineWidth"))
        {
            material.EnableKeyword("OUTLINE_ON");
            material.SetFloat("_OutlineWidth", width);
            material.SetColor("_OutlineColor", colour);
            if (material.HasProperty("_FaceDilate")) material.SetFloat("_FaceDilate", width);
            if (material.HasProperty("_UnderlayColor"))
            {
                material.EnableKeyword("UNDERLAY_ON");
                // Shadowed outlines get a darker, softer centred underlay: alpha 0.85 and softness
                // 0.6, against 0.6 and 0.5.
                material.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, shadow ? 0.85f : 0.6f));
                material.SetFloat("_UnderlayOffsetX", 0f);
                material.SetFloat("_UnderlayOffsetY", 0f);
                material.SetFloat("_UnderlayDilate", width);
                material.SetFloat("_UnderlaySoftness", shadow ? 0.6f : 0.5f);
            }
            // Refreshes TextMeshPro's stored shader ratios after the property changes.
            ShaderUtilities.UpdateShaderRatios(material);
        }
        else
        {
            // Without an outline property the copy is still cached and used, just without an
            // outline.
            Plugin.Error("ui-hud-text-material-has-no-outline", "The HUD text material " + source.name + " has no outline; texts are drawn without one.");
        }
        Variants[key] = material;
        return material;
    }

    /// <summary>
    /// Measures by setting the text and forcing a mesh update, taking the larger of the preferred
    /// width and the bounds, times the label's x scale. The label is left holding that text.
    /// </summary>
    private static float Width(TextMeshPro label, string text)
    {
        if (string.IsNullOrEmpty(text)) return 0f;
        label.text = text;
        label.ForceMeshUpdate(true, false);
        return Math.Max(label.preferredWidth, label.textBounds.size.x) * label.transform.localScale.x;
    }

    private Pool<SpriteRenderer>[] Sprites() => _spritePools;

    private Pool<TextMeshPro>[] Texts() => _textPools;

    /// <summary>Forgets every piece once the element has been rebuilt; false while it has no root.</summary>
    private bool Sync()
    {
        // No root means no pieces to draw into.
        if (_hud.Root == null) return false;
        // A new generation means the element was rebuilt: pieces, snapshots and widths are
        // forgotten, while the cut table and the shared font tables are kept.
        if (_generation == _hud.Generation) return true;
        _generation = _hud.Generation;
        _widths.Clear();
        foreach (var pool in Sprites())
        {
            pool.Pieces.Clear();
            pool.Last.Clear();
            pool.Activity.Clear();
            pool.Used = 0;
        }
        foreach (var pool in Texts())
        {
            pool.Pieces.Clear();
            pool.Last.Clear();
            pool.Activity.Clear();
            pool.Used = 0;
        }
        return true;
    }

    /// <summary>
    /// Returns the next unclaimed piece, creating one when every piece is claimed; new pieces sort
    /// at Order plus Step times their index. Used is not advanced here.
    /// </summary>
    private SpriteRenderer Take(Pool<SpriteRenderer> pool, Sprite sprite)
    {
        if (pool.Used == pool.Pieces.Count)
            Add(pool, _hud.AddSprite(sprite, pool.Order + (pool.Step * pool.Pieces.Count), null));
        return pool.Pieces[pool.Used];
    }

    private TextMeshPro Take(Pool<TextMeshPro> pool)
    {
        if (pool.Used == pool.Pieces.Count) AddText(pool);
        return pool.Pieces[pool.Used];
    }

    /// <summary>
    /// Creates a label through the element and shifts its renderer's sorting order by the pool's
    /// order.
    /// </summary>
    private void AddText(Pool<TextMeshPro> pool)
    {
        var label = _hud.AddText(null);
        if (pool.Order != 0)
        {
            var renderer = label.GetComponent<MeshRenderer>();
            if (renderer != null) renderer.sortingOrder += pool.Order;
        }
        Add(pool, label);
    }

    /// <summary>
    /// Grows a sprite pool by a quarter plus four with pixel pieces: 8 pieces become 14.
    /// </summary>
    private void Pad(Pool<SpriteRenderer> pool)
    {
        var target = pool.Pieces.Count + (pool.Pieces.Count / 4) + 4;
        while (pool.Pieces.Count < target)
            Add(pool, _hud.AddSprite(UIKitSprites.Pixel, pool.Order + (pool.Step * pool.Pieces.Count), null));
    }

    /// <summary>
    /// Keeps Pieces, Last and Activity in step, index for index, and records whether the piece
    /// starts active.
    /// </summary>
    private static void Add<T>(Pool<T> pool, T piece) where T : Component
    {
        pool.Pieces.Add(piece);
        pool.Last.Add(default);
        pool.Activity.Added(piece.gameObject.activeSelf);
    }

    /// <summary>
    /// Reactivates a piece Activity had put to sleep and clears its snapshot so every property is
    /// written; returns false for awake pieces.
    /// </summary>
    private static bool Revive(SpriteRenderer sprite, Pool<SpriteRenderer> pool, int index)
    {
        if (!pool.Activity.Wake(index)) return false;
        sprite.gameObject.SetActive(true);
        pool.Last[index] = default;
        return true;
    }

    /// <summary>
    /// Walks from the used count up to Activity's lit count, putting pieces to sleep and clearing
    /// their snapshots, then tells Activity how many are in use. Pieces at or past the lit count
    /// are left as they are.
    /// </summary>
    private static void Trim<T>(Pool<T> pool) where T : Component
    {
        for (int lit = pool.Activity.Lit, i = pool.Used; i < lit; i++)
        {
            // Only pieces Sleep reports are deactivated.
            if (pool.Activity.Sleep(i)) pool.Pieces[i].gameObject.SetActive(false);
            pool.Last[i] = default;
        }
        pool.Activity.Settled(pool.Used);
    }

    /// <summary>
    /// Fringe tints multiply the drawn colour: red shifted left, blue shifted right.
    /// </summary>
    private static readonly Color FringeRed = new(1f, 0.25f, 0.25f, 1f);
    private static readonly Color FringeBlue = new(0.3f, 0.55f, 1f, 1f);
    private static readonly Color RevealLine = new(0.96f, 0.97f, 0.96f, 0.9f);
    private static readonly Color RevealBand = new(0.8f, 0.94f, 1f, 0.14f);
    private static readonly Color RevealBracket = new(0.8f, 0.94f, 1f, 0.95f);
    /// <summary>
    /// Shared by every canvas, keyed by native font pointers and, for materials, a variant key.
    /// </summary>
    private static readonly Dictionary<nint, float> Lifts = new();
    private static readonly Dictionary<nint, float> Caps = new();
    private static readonly Dictionary<(nint, int), Material> Variants = new();

    /// <summary>
    /// A pool of one kind of piece: Pieces, Last and Activity share indices, and Used counts the
    /// pieces claimed this frame.
    /// </summary>
    private sealed class Pool<T> where T : Component
    {
        internal int Used;
        /// <summary>
        /// Base sorting order, and the order added for each further sprite piece.
        /// </summary>
        internal readonly int Order;
        internal readonly int Step;
        internal readonly List<T> Pieces = new();
        internal readonly List<HudCanvas.Last> Last = new();
        internal readonly PieceActivity Activity = new();

        internal Pool(int order, int step)
        {
            Order = order;
            Step = step;
        }
    }

    /// <summary>
    /// How Put sizes a sprite: Plain stretches by scale, Cut slices with cut as the border scale,
    /// Lean slices with the lean on x, and Tile repeats in cut-sized tiles.
    /// </summary>
    private enum Fit : byte
    {
        Plain = 0,
        Cut = 1,
        Lean = 2,
        Tile = 3,
    }

    /// <summary>What a pooled piece was last set to, so an unchanged piece is left alone.</summary>
    private struct Last
    {
        /// <summary>
        /// For sprites A to F are x, y, width, height, degrees and cut; for text A to D are x, y,
        /// design size and width, E the outline width and F the outline key.
        /// </summary>
        internal float A;
        internal float B;
        internal float C;
        internal float D;
        internal float E;
        internal float F;
        internal float R;
        internal float G;
        internal float Bl;
        internal float Al;
        /// <summary>
        /// Tracking, for text only.
        /// </summary>
        internal float T;
        /// <summary>
        /// Null means no snapshot is stored.
        /// </summary>
        internal string Text;
        internal Sprite Sprite;
        internal byte Align;
        internal byte Face;
        /// <summary>
        /// Nonzero while a label is partly typed by the reveal.
        /// </summary>
        internal int Typed;
    }
}
