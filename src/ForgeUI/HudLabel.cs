using System;
using UnityEngine;

namespace ForgeUI;

/// <summary>
///   Free text at a corner, in the game's font. Each line is read every
///   tick, so a scoreboard is a <see cref="HudLabel"/> whose callbacks read
///   the game's data.
/// </summary>
public sealed class HudLabel : HudWidget
{
    readonly Func<string>[] _lines;
    readonly string[] _read;
    HudCanvas _canvas;

    internal override UIKitFont DefaultFont => UIKitFont.Tech;

    internal HudLabel(Func<string>[] lines)
    {
        _lines = lines;
        _read = new string[lines.Length];
    }

    /// <summary>The lines' colour.</summary>
    public UnityEngine.Color Colour { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.85f);
    /// <summary>Size in design px.</summary>
    public float Px { get; set; } = 16f;
    /// <summary>Vertical distance between lines.</summary>
    public float LineStep { get; set; } = 21f;
    /// <summary>Separator width in inline mode.</summary>
    public float Gap { get; set; } = 28f;

    /// <summary>Horizontal alignment of the lines within the widget's span.</summary>
    public HudAlign Align { get; set; }

    /// <summary>Place the lines in a row and separate them with a thin rule.</summary>
    public bool Inline { get; set; }

    internal override void Build(HudElement hud)
    {
        _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
    }

    void Read()
    {
        for (var i = 0; i < _lines.Length; i++)
        {
            // A null line becomes empty so the length checks below never see null.
            try { _read[i] = _lines[i]() ?? ""; }
            catch (Exception e)
            {
                Plugin.Error("ui-label-line-failed",
                    "Label '" + Id + "' line " + i + " failed: " + e);
                // A failing line is logged once, then replaced by an empty one for good; it keeps
                // its row in the stacked layout.
                _lines[i] = () => "";
                _read[i] = "";
            }
        }
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas == null || !_canvas.Begin()) return;
        var u = _canvas.Unit;
        var step = LineStep * u;
        var span = hud.Slot.Width;
        var (flowX, flowY) = HudFlow.Of(hud);
        var left = ScreenMath.Span(flowX, span);
        Read();

        if (Inline)
        {
            // One row, separated. Centred on the row's vertical middle.
            var gap = Gap * u;
            var total = 0f;
            var shownLines = 0;
            // Only non-empty lines count, with a gap only between shown ones. Example: widths 40
            // and 60 with a 28 px gap total 128.
            for (var i = 0; i < _read.Length; i++)
                if (_read[i].Length > 0)
                    total += (shownLines++ > 0 ? gap : 0f) + _canvas.TextWidth(_read[i], Px);
            var cy = ScreenMath.Span(flowY, step) + step / 2f;
            var x = Align == HudAlign.Right ? left + span - total
                  : Align == HudAlign.Centre ? left + (span - total) / 2f : left;
            var first = true;
            for (var i = 0; i < _read.Length; i++)
            {
                if (_read[i].Length == 0) continue;
                // A thin rule, three quarters of the text size tall, sits centred in the gap
                // before every shown line but the first.
                if (!first)
                    _canvas.Rect(x - gap / 2f, cy, u, Px * 0.75f * u,
                        UIKitColors.Faded(Colour, 0.4f));
                first = false;
                x += _canvas.Text(_read[i], x, cy, Px, Colour) + gap;
            }
            _canvas.End();
            return;
        }

        // One line per row, from the top of the block down.
        var block = _lines.Length * step;
        var x2 = Align == HudAlign.Right ? left + span : Align == HudAlign.Centre ? left + span / 2f : left;
        // The first line's centre sits half a step below the block's top.
        var cy2 = ScreenMath.Span(flowY, block) + block - step / 2f;
        for (var i = 0; i < _read.Length; i++)
        {
            if (_read[i].Length > 0) _canvas.Text(_read[i], x2, cy2, Px, Colour, Align);
            cy2 -= step;
        }
        _canvas.End();
    }
}
