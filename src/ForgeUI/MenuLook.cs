using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using ForgeCore;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The menu's house face: colour and numerals.
/// </summary>
internal static class MenuLook
{
    internal static readonly Color Ink = new(0.047f, 0.063f, 0.075f, 1f);
    internal static readonly Color Panel = new(0.067f, 0.086f, 0.102f, 1f);
    internal static readonly Color Raised = new(0.118f, 0.145f, 0.165f, 1f);
    internal static readonly Color Bay = new(0.090f, 0.110f, 0.125f, 1f);
    internal static readonly Color Line = new(0.92f, 0.94f, 0.96f, 1f);
    internal static readonly Color LineMid = new(0.92f, 0.94f, 0.96f, 0.50f);
    internal static readonly Color LineDim = new(0.92f, 0.94f, 0.96f, 0.22f);
    internal static readonly Color LineFaint = new(0.92f, 0.94f, 0.96f, 0.12f);

    /// <summary>A menu's text.</summary>
    internal static readonly Color Text = new(0.84f, 0.87f, 0.89f, 1f);
    internal static readonly Color Body = new(0.73f, 0.76f, 0.78f, 1f);

    internal static readonly Color Dim = new(0.561f, 0.608f, 0.631f, 1f);

    /// <summary>The hot colour: a selection, a prompt.</summary>
    internal static readonly Color Amber = new(0.949f, 0.639f, 0.227f, 1f);

    /// <summary>"03": two digits for 1 to 12, else the plain number.</summary>
    internal static string Number(int n) => n >= 1 && n <= Numbers.Length
        ? Numbers[n - 1]
        : n.ToString(CultureInfo.InvariantCulture);

    private static string[] BuildNumbers()
    {
        var numbers = new string[12];
        for (var i = 0; i < numbers.Length; i++)
        {
            numbers[i] = (i + 1).ToString("00", CultureInfo.InvariantCulture);
        }

        return numbers;
    }

    /// <summary>
    /// Built once at type load, so numbering 1 to 12 hands out the same strings every pass and
    /// allocates nothing.
    /// </summary>
    private static readonly string[] Numbers = BuildNumbers();

    internal static string Hex(Color c)
    {
        // Each channel is clamped to 0..1, then rounded to the nearest step of 255. Amber gives
        // 0.949 to F2, 0.639 to A3 and 0.227 to 3A, so it reads "F2A33A". Alpha is dropped.
        int Channel(float v) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
        return ((Channel(c.r) << 16) | (Channel(c.g) << 8) | Channel(c.b)).ToString("X6", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Alpha is multiplied, not replaced: fading LineMid by 0.5 gives 0.25.
    /// </summary>
    internal static Color Faded(Color c, float alpha) => new(c.r, c.g, c.b, c.a * alpha);
}

/// <summary>
/// One menu page's marks: a canvas of recycled pieces, drawn in place.
///
/// A page draws every pass; the pieces are pooled and a piece whose settings did not change is left as it is,
/// so a redraw creates no objects once the pool has grown.
/// </summary>
internal sealed class MenuCanvas
{
    private readonly GameObject _root;
    private readonly Material? _material;
    private readonly int _layer;
    private readonly int _sortingLayer;
    private readonly int _order;
    private readonly TextMeshPro? _textSource;
    private readonly Vector3 _textScale;

    private readonly List<SpriteRenderer> _sprites = [];
    private readonly List<SpriteLast> _spriteLast = [];

    private readonly List<TextMeshPro> _texts = [];
    private readonly List<int> _textMeshes = [];
    private readonly List<TextLast> _textLast = [];

    /// <summary>
    /// The native renderers this page hides while it is up, put back when it goes.
    /// </summary>
    private readonly List<Renderer> _veiled = [];

    /// <summary>
    /// The host's own texts under the page, emptied and switched off while it is up.
    /// </summary>
    private readonly List<TextMeshPro> _silenced = [];

    /// <param name="spriteLike">Any sprite on the screen; the menu's pieces copy its layer, material and sorting layer.</param>
    /// <param name="textLike">Any text on the screen, or null; the menu's texts are copies of it.</param>
    /// <param name="order">The page's depth: its pieces draw at this, then upwards in drawing order.</param>
    internal MenuCanvas(Transform parent, string name, SpriteRenderer spriteLike, TextMeshPro? textLike,
        int order)
    {
        _layer = spriteLike.gameObject.layer;
        _material = spriteLike.sharedMaterial;
        _sortingLayer = spriteLike.sortingLayerID;
        _order = order;

        _root = new GameObject(name) { layer = _layer };
        _root.transform.SetParent(parent, false);
        _root.transform.localPosition = Vector3.zero;
        _root.transform.localScale = Vector3.one;
        _root.transform.localRotation = Quaternion.identity;

        _textSource = textLike;
        if (textLike != null)
        {
            // A text copy's mesh is built at the source's size: its own scale must cancel the source's, so
            // a font size the root was not built at comes out at the size asked for.
            var s = textLike.transform.lossyScale;
            var mine = _root.transform.lossyScale;
            // A worked case: a source with lossy scale 0.5 under a root at 2 gives copies a local
            // scale of 0.25. The floor keeps a zero-scale root from dividing by zero.
            _textScale = new Vector3(s.x / Math.Max(1e-5f, mine.x), s.y / Math.Max(1e-5f, mine.y), 1f);
        }
    }

    /// <summary>
    /// The page's own root, as a child of the parent it was built under.
    /// </summary>
    internal GameObject Root => _root;

    /// <summary>
    /// Hides every renderer under the page's parent that is not the page's own and not already hidden.
    /// </summary>
    internal void VeilOriginals()
    {
        if (!Alive)
        {
            return;
        }

        var host = _root.transform.parent;
        if (host == null)
        {
            return;
        }

        foreach (var renderer in host.GetComponentsInChildren<Renderer>(true))
        {
            // The page's own pieces are skipped. So are renderers that are already off, so Destroy
            // later turns back on only what this call turned off.
            if (renderer == null || renderer.WasCollected || renderer.transform.IsChildOf(_root.transform) ||
                renderer.forceRenderingOff)
            {
                continue;
            }

            renderer.forceRenderingOff = true;
            _veiled.Add(renderer);
        }
    }

    /// <summary>
    /// Empties the host's own texts under the page's parent and switches off those that were on.
    /// </summary>
    internal void SilenceOriginalTexts()
    {
        if (!Alive)
        {
            return;
        }

        var host = _root.transform.parent;
        if (host == null)
        {
            return;
        }

        foreach (var text in host.GetComponentsInChildren<TextMeshPro>(true))
        {
            if (text == null || text.WasCollected || text.transform.IsChildOf(_root.transform))
            {
                continue;
            }

            NativeUi.SetText(text, "");
            // Every host text is emptied. Only those this call switched off are recorded, and
            // Destroy switches back on only those.
            if (text.enabled)
            {
                text.enabled = false;
                _silenced.Add(text);
            }
        }
    }

    /// <summary>
    /// A collider's box in <paramref name="space"/>'s own coordinates, else <paramref name="fallback"/>.
    /// </summary>
    internal static Rect BoxIn(Transform space, BoxCollider2D? collider, Rect fallback)
    {
        if (collider == null || collider.WasCollected)
        {
            return fallback;
        }

        var t = collider.transform;
        var off = collider.offset;
        var size = collider.size;
        // Both corners go through the collider's transform into space's coordinates. Rotation or a
        // negative scale can swap them, hence the min/max below.
        var a = space.InverseTransformPoint(t.TransformPoint(new Vector3(off.x - size.x / 2f, off.y - size.y / 2f, 0f)));
        var b = space.InverseTransformPoint(t.TransformPoint(new Vector3(off.x + size.x / 2f, off.y + size.y / 2f, 0f)));
        return UnityEngine.Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
    }

    /// <summary>
    /// A rect shrunk by <paramref name="by"/> a side but never inside-out: over a narrow box
    /// <c>xMin + by</c> would pass <c>xMax - by</c>.
    /// </summary>
    internal static Rect Inset(Rect box, float by) => UnityEngine.Rect.MinMaxRect(
        box.XMin() + by, box.YMin() + by,
        Math.Max(box.XMin() + by, box.XMax() - by),
        Math.Max(box.YMin() + by, box.YMax() - by));

    internal bool Alive => _root != null && !_root.WasCollected;

    /// <summary>Shows or hides the whole page; pieces grown while it is hidden start hidden.</summary>
    internal void Show(bool shown)
    {
        // Repeating the current state does nothing, so calling this every pass costs no walk over
        // the pool.
        if (!Alive || shown == _shown)
        {
            return;
        }

        _shown = shown;
        foreach (var sprite in _sprites)
        {
            if (sprite != null && !sprite.WasCollected)
            {
                sprite.forceRenderingOff = !shown;
            }
        }

        foreach (var text in _texts)
        {
            HideText(text, !shown);
        }
    }

    private bool _shown = true;

    /// <summary>Switches every renderer of a text, its submeshes included.</summary>
    private static void HideText(TextMeshPro? text, bool off)
    {
        if (text == null || text.WasCollected)
        {
            return;
        }

        foreach (var child in text.GetComponentsInChildren<Renderer>(true))
        {
            // Written only on a difference, so an unchanged state touches no renderer.
            if (child.forceRenderingOff != off)
            {
                child.forceRenderingOff = off;
            }
        }
    }

    /// <summary>
    /// Reports and clears whether the pool or a text's submeshes grew since the last call. Newly
    /// made renderers need to be picked up once.
    /// </summary>
    internal bool TakeGrown()
    {
        var grown = _grown;
        _grown = false;
        return grown;
    }

    /// <summary>The highest sorting order among a piece's sprite and mesh renderers.</summary>
    internal static int TopOrder(Component item)
    {
        // Starts at 0, so a piece whose renderers all sort below zero reports 0.
        var order = 0;
        foreach (var renderer in item.GetComponentsInChildren<SpriteRenderer>(true))
        {
            order = Math.Max(order, renderer.sortingOrder);
        }

        foreach (var mesh in item.GetComponentsInChildren<MeshRenderer>(true))
        {
            order = Math.Max(order, mesh.sortingOrder);
        }

        return order;
    }

    private int _next;
    private bool _grown;

    /// <summary>
    /// The size wide scripts are drawn at by <see cref="RichText.ScriptSized"/>.
    /// </summary>
    private const int WideScript = 86;

    internal void Begin()
    {
        // _next is shared by sprites and texts. Pieces therefore sort in the order they are drawn
        // in a pass, whatever their kind.
        _usedSprites = _usedTexts = 0;
        _next = 0;
    }

    /// <summary>A filled plate: <c>0</c> a slab, else its chamfer cut in native units.</summary>
    internal void Plate(Rect box, float cut, Color colour)
    {
        // The cut is capped at half the shorter side. A 20 by 8 box with a cut of 10 draws with a
        // cut of 4.
        if (cut <= 0f)
        {
            Put(UIKitSprites.Pixel, box.CenterX(), box.CenterY(), box.Width(), box.Height(), 0f, 0f, colour);
        }
        else
        {
            Put(UIKitSprites.Chamfer, box.CenterX(), box.CenterY(), box.Width(), box.Height(),
                Math.Min(cut, Math.Min(box.Width(), box.Height()) / 2f), 0f, colour);
        }
    }

    internal void Frame(Rect box, float cut, Color colour)
    {
        // At least one unit of cut, so the frame's line never vanishes.
        Put(UIKitSprites.ChamferLine, box.CenterX(), box.CenterY(), box.Width(), box.Height(),
            Math.Max(1f, Math.Min(cut, Math.Min(box.Width(), box.Height()) / 2f)), 0f, colour);
    }

    internal void Rect(Rect box, Color colour, float degrees = 0f) =>
        Put(UIKitSprites.Pixel, box.CenterX(), box.CenterY(), box.Width(), box.Height(), 0f, degrees, colour);

    /// <summary>A sprite, stretched to a box.</summary>
    internal void Picture(Sprite sprite, Rect box, Color colour)
    {
        var bounds = sprite.bounds.size;
        // A sprite with no area would divide by zero in the scale below, so it is not drawn.
        if (bounds.x <= 0f || bounds.y <= 0f)
        {
            return;
        }

        Put(sprite, box.CenterX(), box.CenterY(), box.Width() / bounds.x, box.Height() / bounds.y, 0f, 0f, colour);
    }

    /// <summary>A sprite, fitted into a box keeping its proportions.</summary>
    internal void Icon(Sprite sprite, Rect box, Color colour)
    {
        var bounds = sprite.bounds.size;
        var (w, h) = IconFit.Fit(box.Width(), box.Height(), bounds.x, bounds.y);
        // A zero fit, from an empty box or sprite, draws nothing and so never reaches the
        // division.
        if (w <= 0f || h <= 0f)
        {
            return;
        }

        Put(sprite, box.CenterX(), box.CenterY(), w / bounds.x, h / bounds.y, 0f, 0f, colour);
    }

    /// <summary>
    /// One line: <c>x</c> its anchor, <c>y</c> its middle. <c>fit</c> caps the width; a line past it is shrunk,
    /// down to 60% of its size when <paramref name="shrink"/> allows, and what still overhangs ends in an
    /// ellipsis. Returns the width actually drawn.
    /// </summary>
    internal float Text(string text, float x, float y, float size, Color colour,
        HudAlign align = HudAlign.Left, float fit = 0f, bool rich = false, bool shrink = true)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0f;
        }

        var label = TakeText(out var index);
        if (label == null)
        {
            return 0f;
        }

        var last = _textLast[index];
        // The order is taken before the unchanged check. A skipped line still uses its slot, and
        // the pieces after it keep their orders.
        var order = _order + _next++;
        const float letterTightening = 0.6f;
        // The shrink floor: 0.6 lets a long line shrink to 60%, while 1 never shrinks it and
        // leaves only the ellipsis.
        var floor = shrink ? letterTightening : 1f;
        if (last.Text == text && !last.Wrap && last.X == x && last.Y == y && last.Size == size &&
            last.Colour == colour && last.Align == align && last.Fit == fit && last.Rich == rich && last.Order == order &&
            last.Height == floor)
        {
            return last.Shown;
        }

        var copied = _textScale;
        // ScriptSized may hand back another string. When it does, that string carries tags, so
        // rich text is switched on for it and the line is marked Wide.
        var drawn = rich ? text : RichText.ScriptSized(text, WideScript) ?? text;
        label.richText = rich || !ReferenceEquals(drawn, text);
        label.enableWordWrapping = false;
        label.enableAutoSizing = false;
        label.fontSize = size / Math.Max(1e-5f, copied.y);
        NativeUi.SetText(label, drawn);
        // The width is measured unbounded in the copy's own units, then brought into page units by
        // the copy's x scale.
        var wanted = label.GetPreferredValues(drawn, float.PositiveInfinity, float.PositiveInfinity).x * copied.x;
        var shown = wanted;
        label.overflowMode = TextOverflowModes.Overflow;

        // An unfitted line's box gets one font size of slack past its measure and is never
        // narrower than one unit.
        var needed = Math.Max(wanted, 1f) + size;
        if (fit > 0f && wanted > fit)
        {
            // Shrunk towards the fit, but not below the floor; the box is the fit either way.
            var scale = Math.Max(floor, fit / wanted);
            label.fontSize = size * scale / Math.Max(1e-5f, copied.y);
            shown = Math.Min(fit, wanted * scale);
            needed = fit;
            if (wanted * scale > fit)
            {
                label.overflowMode = TextOverflowModes.Ellipsis;
            }
        }

        var rect = label.rectTransform;
        // The pivot makes x the line's left edge, centre or right edge to match the alignment.
        rect.pivot = new Vector2(align == HudAlign.Centre ? 0.5f : align == HudAlign.Left ? 0f : 1f, 0.5f);
        label.alignment = align == HudAlign.Centre
            ? TextAlignmentOptions.Midline
            : align == HudAlign.Left
                ? TextAlignmentOptions.MidlineLeft
                : TextAlignmentOptions.MidlineRight;
        // The box is 1.6 sizes tall, leaving room above and below for the middle-aligned glyphs.
        rect.sizeDelta = new Vector2(needed / Math.Max(1e-5f, copied.x), size * 1.6f / Math.Max(1e-5f, copied.y));
        label.transform.localPosition = new Vector3(x, y, 0f);
        label.color = colour;
        Settle(index, label, order);

        _textLast[index] = new TextLast
        {
            Text = text,
            X = x, Y = y,
            Size = size,
            Colour = colour,
            Align = align,
            Fit = fit,
            Rich = rich,
            Order = order,
            Shown = shown,
            Height = floor,
            Wide = !ReferenceEquals(drawn, text),
        };
        return shown;
    }

    /// <summary>
    /// An amount with its unit beside it, smaller and in its own colour, a quarter em apart; an empty unit
    /// leaves the amount alone. Both halves are made plain before the unit's tags are added. Returns the
    /// width drawn.
    /// </summary>
    internal float Quantity(string value, string unit, float x, float y, float size,
        Color valueColour, Color unitColour, float fit = 0f)
    {
        // With a unit, both halves are stripped to plain text before tags are added, so tags
        // inside them cannot change the wrap. With no unit, the value passes through untouched.
        var measure = unit.Length == 0
            ? value
            : RichText.Plain(value) +
              $"<size=45%><space=0.25em><color=#{MenuLook.Hex(unitColour)}>" +
              RichText.Plain(unit) + "</color></size>";
        return Text(measure, x, y, size, valueColour, fit: fit, rich: unit.Length > 0);
    }

    /// <summary>
    /// The width <see cref="Text"/> would draw <paramref name="text"/> at, without drawing it.
    ///
    /// Measures with the first pooled copy, putting its settings back afterwards.
    /// </summary>
    internal float TextWidth(string text, float size)
    {
        if (string.IsNullOrEmpty(text) || _textSource == null)
        {
            return 0f;
        }

        // Widths are keyed by text and size together. The same text measured at two sizes is
        // cached twice.
        if (_widths.TryGetValue((text, size), out var known))
        {
            return known;
        }

        // Measuring borrows the first pooled copy. It does not consume a slot in the current pass.
        var label = _texts.Count > 0 ? _texts[0] : null;
        if (label == null)
        {
            label = TakeText(out _);
            if (label == null)
            {
                return 0f;
            }
            // The slot TakeText counted is handed back, so the pass's next Text still draws into
            // slot 0.
            _usedTexts--;

            _textLast[0] = default; // the first pass begins here, and pooled settings are not the page's
        }
        var was = label.fontSize;
        var shaped = RichText.ScriptSized(text, WideScript);
        label.richText = shaped != null;
        label.fontSize = size / Math.Max(1e-5f, _textScale.y);
        var saved = label.GetPreferredValues(shaped ?? text, float.PositiveInfinity, float.PositiveInfinity).x * _textScale.x;
        label.fontSize = was;
        // Rich text is put back to what slot 0's last drawn line needs, so a skipped redraw of
        // that line still renders as before.
        label.richText = _textLast[0].Rich || _textLast[0].Wide;

        // At 256 entries the whole cache is dropped rather than trimmed, which keeps its size
        // bounded.
        if (_widths.Count >= MaxWidths)
        {
            _widths.Clear();
        }

        return _widths[(text, size)] = saved;
    }

    private const int MaxWidths = 256;

    /// <summary>Measured widths by text and size.</summary>
    private readonly Dictionary<(string, float), float> _widths = [];

    /// <summary>
    /// A paragraph, wrapped to a box and auto-sized between 60% and all of its size to fit it; what still
    /// does not fit ends in an ellipsis.
    /// </summary>
    internal void Paragraph(string text, Rect box, float size, Color colour, bool rich = false)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var label = TakeText(out var index);
        if (label == null)
        {
            return;
        }

        var last = _textLast[index];
        var order = _order + _next++;
        // Wrap is part of the match, so a slot that last held a single line is always redrawn as a
        // paragraph.
        if (last.Text == text && last.Wrap && last.X == box.XMin() && last.Y == box.YMax() &&
            last.Width == box.Width() && last.Height == box.Height() && last.Size == size &&
            last.Colour == colour && last.Rich == rich && last.Order == order)
        {
            return; // a row redrawn: the mesh already says this
        }

        var copied = _textScale;
        label.richText = rich;
        label.enableWordWrapping = true;
        label.overflowMode = TextOverflowModes.Ellipsis;
        var fit = size / Math.Max(1e-5f, copied.y);
        label.fontSizeMax = fit;
        // Auto-sizing runs between 60% and the full size, in the copy's own units.
        label.fontSizeMin = fit * 0.6f;
        label.enableAutoSizing = true;

        var rect = label.rectTransform;
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(box.Width() / Math.Max(1e-5f, copied.x), box.Height() / Math.Max(1e-5f, copied.y));
        label.alignment = TextAlignmentOptions.TopLeft;
        NativeUi.SetText(label, text);
        rect.localPosition = new Vector3(box.XMin(), box.YMax(), 0f);
        label.color = colour;
        Settle(index, label, order);

        _textLast[index] = new TextLast
        {
            Text = text,
            X = box.XMin(), Y = box.YMax(),
            Width = box.Width(), Height = box.Height(),
            Size = size,
            Colour = colour,
            Rich = rich,
            Order = order,
            Wrap = true,
        };
    }

    /// <summary>Hides every piece the pass did not use.</summary>
    internal void End()
    {
        // Unused pieces are deactivated, not destroyed, so the next pass can reuse them.
        for (var i = _usedSprites; i < _sprites.Count; i++)
        {
            Hide(_sprites[i]);
        }

        for (var i = _usedTexts; i < _texts.Count; i++)
        {
            Hide(_texts[i]);
        }
    }

    internal void Clear()
    {
        // An empty pass: nothing is used, so End hides every pooled piece.
        Begin();
        End();
    }

    internal void Destroy()
    {
        // Host renderers and texts are restored before the root check, so they come back even when
        // the page's root is already gone.
        foreach (var veiled in _veiled)
        {
            if (veiled != null && !veiled.WasCollected)
            {
                veiled.forceRenderingOff = false;
            }
        }

        foreach (var silenced in _silenced)
        {
            if (silenced != null && !silenced.WasCollected)
            {
                silenced.enabled = true;
            }
        }

        _veiled.Clear();
        _silenced.Clear();

        if (!Alive)
        {
            return;
        }

        // Deactivated first because Unity destroys at the end of the frame. This stops the page
        // from drawing for the rest of it.
        _root.SetActive(false);
        UnityEngine.Object.Destroy(_root);
    }

    private static void Hide(Component piece)
    {
        if (piece != null && !piece.WasCollected && piece.gameObject.activeSelf)
        {
            piece.gameObject.SetActive(false);
        }
    }

    private void Put(Sprite sprite, float x, float y, float w, float h, float cut, float degrees, Color colour)
    {
        if (!Alive)
        {
            return;
        }

        // The counter moves by one per call, so the pool grows by at most one piece here.
        var index = _usedSprites++;
        if (index == _sprites.Count)
        {
            var go = new GameObject("Piece") { layer = _layer };
            go.transform.SetParent(_root.transform, false);
            var renderer = go.AddComponent<SpriteRenderer>();
            if (_material != null)
            {
                renderer.sharedMaterial = _material;
            }

            renderer.sortingLayerID = _sortingLayer;
            if (!_shown)
            {
                renderer.forceRenderingOff = true;
            }

            _sprites.Add(renderer);
            _spriteLast.Add(default);
            _grown = true;
        }

        var piece = _sprites[index];
        if (!piece.gameObject.activeSelf)
        {
            piece.gameObject.SetActive(true);
        }

        // The order is taken before the unchanged check, for the same reason as in Text.
        var order = _order + _next++;
        var sliced = cut > 0f;
        var last = _spriteLast[index];
        if (ForgeCore.NativeObjects.Same(last.Sprite, sprite) && last.X == x && last.Y == y && last.W == w && last.H == h &&
            last.Cut == cut && last.Degrees == degrees && last.Colour == colour && last.Order == order && last.Sliced == sliced)
        {
            return; // a refresh rebuilds every piece: the ones already true stay as they are
        }

        if (!ForgeCore.NativeObjects.Same(piece.sprite, sprite))
        {
            piece.sprite = sprite;
        }

        var transform = piece.transform;
        transform.localPosition = new Vector3(x, y, 0f);
        transform.localRotation = degrees == 0f ? Quaternion.identity : Quaternion.Euler(0f, 0f, degrees);
        if (sliced)
        {
            // In sliced mode the object is scaled by the cut and the sprite's size is given in cut
            // units. A 40 by 20 box with a cut of 4 uses scale 4 and size 10 by 5, so the corners
            // scale with the cut while the middle stretches.
            piece.drawMode = SpriteDrawMode.Sliced;
            transform.localScale = new Vector3(cut, cut, 1f);
            piece.size = new Vector2(w / cut, h / cut);
        }
        else
        {
            piece.drawMode = SpriteDrawMode.Simple;
            // Simple mode scales the sprite's own size. The 1-unit pixel fills w by h, and Picture
            // passes box over bounds.
            transform.localScale = new Vector3(w, h, 1f);
        }

        piece.color = colour;
        piece.sortingOrder = order;
        _spriteLast[index] = new SpriteLast { Sprite = sprite, X = x, Y = y, W = w, H = h, Cut = cut, Degrees = degrees, Colour = colour, Order = order, Sliced = sliced };
    }

    private int _usedSprites;
    private int _usedTexts;

    /// <summary>Every mark's settled state: a refresh repeats the whole pass, and a piece is changed only for a difference.</summary>
    private struct SpriteLast
    {
        internal Sprite? Sprite;
        internal float X, Y, W, H, Cut, Degrees;
        internal Color Colour;
        internal int Order;
        internal bool Sliced;
    }

    private struct TextLast
    {
        internal string? Text;
        internal float X, Y, Size;
        /// <summary>A wrapped block's box; for a line, its shrink floor is kept in <see cref="Height"/>.</summary>
        internal float Width, Height;
        /// <summary>The width the line was drawn at.</summary>
        internal float Shown;
        internal float Fit;
        internal Color Colour;
        internal int Order;
        internal HudAlign Align;
        internal bool Wrap;
        internal bool Rich;
        internal bool Wide;
    }

    /// <summary>
    /// The next pooled text, grown as a copy of the source when the pool runs out.
    ///
    /// Null when there is no live source or the page's root is gone.
    /// </summary>
    private TextMeshPro? TakeText(out int index)
    {
        index = _usedTexts;
        if (_textSource == null || _textSource.WasCollected || !Alive)
        {
            index = -1;
            return null;
        }

        _usedTexts++;
        if (index == _texts.Count)
        {
            // The copy brings the source's settings and children with it. Everything after this
            // undoes whatever in them would hide the copy or keep it fixed.
            var go = UnityEngine.Object.Instantiate(_textSource.gameObject);
            if (!go.activeSelf)
            {
                go.SetActive(true); // the source may be off screen; the copy is ours to show
            }

            go.transform.SetParent(_root.transform, false);
            go.name = "Text";
            NativeUi.StripLocalization(go);
            foreach (var piece in go.GetComponentsInChildren<Renderer>(true))
            {
                if (piece.forceRenderingOff)
                {
                    piece.forceRenderingOff = false;
                }
            }

            var label = go.GetComponent<TextMeshPro>()
                ?? throw new InvalidOperationException("the menu text copy has no TextMeshPro");
            Hud.StripExtraLayers(go, label);
            label.enableAutoSizing = false;
            label.enabled = true;           // the source's own switch may be off
            go.transform.localRotation = Quaternion.identity;
            // This applies the scale worked out in the constructor, so font sizes given in page
            // units come out at that size.
            go.transform.localScale = _textScale;
            var mesh = go.GetComponent<MeshRenderer>();
            if (mesh != null)
            {
                mesh.enabled = true;
            }

            if (!_shown)
            {
                HideText(label, true);
            }

            _texts.Add(label);
            // Zero submeshes are known for now, so the copy's first Settle records whatever it
            // builds.
            _textMeshes.Add(0);
            _textLast.Add(default);
            _grown = true;
        }

        var text = _texts[index];
        if (!text.gameObject.activeSelf)
        {
            text.gameObject.SetActive(true);
        }

        return text;
    }

    /// <summary>
    /// Builds a text's mesh now and sorts it, and remembers whether it grew new submeshes: those are new
    /// renderers, which must follow the page's shown state.
    /// </summary>
    private void Settle(int index, TextMeshPro label, int order)
    {
        // The mesh is built now so that childCount below already counts any submeshes this text
        // needs.
        label.ForceMeshUpdate(true, false);
        label.sortingLayerID = _sortingLayer;
        label.sortingOrder = order;
        var submeshes = label.transform.childCount;
        // Only growth matters. A text that shrinks keeps its earlier count, so later growth up to
        // it raises no flag.
        if (submeshes <= _textMeshes[index])
        {
            return;
        }

        _textMeshes[index] = submeshes;
        _grown = true;
        if (!_shown)
        {
            HideText(label, true); // a renderer enabled here would otherwise carry onto a page that is down
        }
    }
}
