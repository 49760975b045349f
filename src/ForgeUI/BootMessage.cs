using System;
using System.Collections.Generic;

namespace ForgeUI;

/// <summary>
/// The scene of a boot message at one moment, as items to draw about its centre: a plate and
/// frame that open from a line, a title and lines that type out, a hold, and a fade; powering down
/// closes it back to a line and fades it. <see cref="Build"/> sets the items for a moment.
/// </summary>
internal sealed class BootMessage
{
    private readonly BootMessageLook _look;
    private BootMessageWords _words = new("", Array.Empty<string>());
    private BootMessageItem[] _items = new BootMessageItem[16];

    internal BootMessage(BootMessageBeats beats, BootMessageLook look)
    {
        Beats = beats ?? new BootMessageBeats();
        _look = look ?? new BootMessageLook();
    }

    internal BootMessageBeats Beats { get; }

    /// <summary>How wide a text is drawn at a size; the estimate until set.</summary>
    internal Func<string, float, float> Measure { get; set; } = TextWidth;

    internal BootMessageItem[] Items => _items;
    internal int Count { get; private set; }
    internal float Width { get; private set; }
    internal float Height { get; private set; }

    /// <summary>The words of the next play.</summary>
    internal void Prepare(BootMessageWords words) => _words = words ?? new BootMessageWords("", Array.Empty<string>());

    /// <summary>A text's width estimated without a font.</summary>
    internal static float TextWidth(string text, float px) => ForgeUI.TextWidth.Estimate(text, px);

    /// <summary>
    /// The scene <paramref name="boot"/> seconds into the boot or <paramref name="down"/> seconds
    /// into the power-down (the other negative); nothing when neither plays or it has played out.
    /// </summary>
    internal void Build(float boot, float down)
    {
        Count = 0;
        var look = _look;
        var lines = _words.Lines;
        var title = _words.Title;
        var widest = Measure(title, look.TitlePx);
        foreach (var line in lines) widest = Math.Max(widest, Measure(line ?? "", look.TextPx));
        Width = Math.Max(look.Width, widest + 2f * look.Pad);
        var titleRow = title.Length > 0 ? look.TitlePx * look.LineStep : 0f;
        var lineRow = look.TextPx * look.LineStep;
        Height = 2f * look.Pad + titleRow + lines.Count * lineRow;

        float open, typed, alpha;
        if (boot >= 0f)
        {
            var b = Beats;
            if (boot >= b.Duration) return;
            open = b.FrameIn > 0f ? Math.Clamp(boot / b.FrameIn, 0f, 1f) : 1f;
            typed = b.Type > 0f ? Math.Clamp((boot - b.FrameIn) / b.Type, 0f, 1f) : boot >= b.FrameIn ? 1f : 0f;
            var fadeFrom = b.FrameIn + b.Type + b.Hold;
            alpha = boot <= fadeFrom || b.FadeOut <= 0f ? 1f : Math.Clamp(1f - (boot - fadeFrom) / b.FadeOut, 0f, 1f);
        }
        else if (down >= 0f)
        {
            if (down >= Beats.DownEnd) return;
            var left = Beats.Down > 0f ? 1f - down / Beats.Down : 0f;
            open = left;
            typed = 1f;
            alpha = left;
        }
        else return;

        float w = Width, h = Math.Max(2f, Height * Ease.OutCubic(open));
        Add(BootMessageItemKind.Plate, 0f, 0f, w, h, 6f, Faded(look.Plate, alpha));
        // The frame's top and foot rules, and a bright line across the middle while it opens.
        Add(BootMessageItemKind.Rect, 0f, h / 2f, w, 1.5f, 0f, Faded(look.Frame, alpha));
        Add(BootMessageItemKind.Rect, 0f, -h / 2f, w, 1.5f, 0f, Faded(look.Frame, alpha));
        if (open < 1f) Add(BootMessageItemKind.Rect, 0f, 0f, w * (0.4f + 0.6f * open), 2f, 0f, Faded(look.Title, alpha * (1f - open)));
        if (open < 1f) return;

        // The words type out in reading order, character by character over the typing beat.
        var total = title.Length;
        foreach (var line in lines) total += line?.Length ?? 0;
        var shown = (int)MathF.Ceiling(total * typed);
        var x = -w / 2f + look.Pad;
        var y = h / 2f - look.Pad;
        if (title.Length > 0)
        {
            var part = Take(title, ref shown);
            if (part.Length > 0) AddText(part, x, y - titleRow / 2f, look.TitlePx, true, Faded(look.Title, alpha));
            y -= titleRow;
        }
        foreach (var line in lines)
        {
            var part = Take(line ?? "", ref shown);
            if (part.Length > 0) AddText(part, x, y - lineRow / 2f, look.TextPx, false, Faded(look.Text, alpha));
            y -= lineRow;
        }
    }

    private static string Take(string text, ref int shown)
    {
        var n = Math.Clamp(shown, 0, text.Length);
        shown -= n;
        return n == text.Length ? text : text.Substring(0, n);
    }

    private static HudColour Faded(UnityEngine.Color c, float alpha) => new(c.r, c.g, c.b, c.a * alpha);

    private ref BootMessageItem Next()
    {
        if (Count == _items.Length) Array.Resize(ref _items, _items.Length * 2);
        _items[Count] = default;
        return ref _items[Count++];
    }

    private void Add(BootMessageItemKind kind, float x, float y, float w, float h, float t, HudColour colour)
    {
        ref var item = ref Next();
        item.Kind = kind;
        item.X = x; item.Y = y; item.W = w; item.H = h; item.T = t;
        item.Colour = colour;
    }

    private void AddText(string text, float x, float y, float px, bool bold, HudColour colour)
    {
        ref var item = ref Next();
        item.Kind = BootMessageItemKind.Text;
        item.Text = text;
        item.X = x; item.Y = y; item.Px = px;
        item.Bold = bold;
        item.Align = (byte)HudAlign.Left;
        item.Colour = colour;
    }
}
