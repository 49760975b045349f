using UnityEngine;

namespace ForgeUI;

/// <summary>How a settings row is drawn, one shape per control shape.</summary>
internal static class MenuControlLook
{
    /// <summary>Paint one control's whole row and return its rectangle.</summary>
    internal static Rect Row(MenuCanvas c, Rect r, UIControl control, bool focus, bool held)
    {
        var left = r.XMin();
        var right = r.XMax();
        var top = r.YMin();
        var bottom = r.YMax();
        var height = bottom - top;
        // Holding a row lights it as much as focusing it does. Only the accent bar's width depends
        // on focus alone.
        var lit = focus || held;

        c.Plate(r, height * 0.12f, lit ? MenuLook.Raised : MenuLook.Panel);
        c.Frame(r, height * 0.12f, lit ? MenuLook.Line : MenuLook.LineDim);
        // The accent bar is 4 units wide with focus and 2 without. It always ends by left + 6,
        // which stays clear of the body at left + 10.
        c.Rect(Rect.MinMaxRect(left + 2f, top + height * 0.16f, left + (focus ? 6f : 4f), bottom - height * 0.16f),
            lit ? MenuLook.Amber : MenuLook.LineDim);

        var body = Rect.MinMaxRect(left + 10f, top, right - 4f, bottom);
        // A control of any other kind gets only the plate and frame, and a default Rect comes
        // back.
        return control switch
        {
            UISlider s => Slider(c, body, s, focus, held),
            UIToggle t => Toggle(c, body, t, focus),
            UIPick p => Pick(c, body, p, focus),
            _ => default(Rect),
        };
    }

    /// <summary>A track the value sits on, with the live number under it.</summary>
    /// <remarks>
    /// The number is not set in the middle where captions always were. A finger at the ends of
    /// the track still has to press them, so the readout has to be somewhere the hands are not
    /// at the moment it matters, which is when they are on the track.
    /// </remarks>
    internal static Rect Slider(MenuCanvas c, Rect r, UISlider slider, bool focus, bool held)
    {
        var left = r.XMin();
        var right = r.XMax();
        var top = r.YMin();
        var bottom = r.YMax();
        var height = bottom - top;

        var value = slider.Value;
        var fraction = SliderMath.Fraction(value, slider.Min, slider.Max);
        var pad = height * 0.22f;

        var readoutSize = height * 0.26f;
        var readout = slider.Text(value);
        // The label's width limit leaves room for four pads and the readout. For example, a
        // 300-wide body with height 50 gives a pad of 11. With a 40-wide readout, the label gets
        // 300 - 44 - 40 = 216.
        c.Text(slider.Label, left + pad, bottom - height * 0.32f, readoutSize,
            focus ? MenuLook.Line : MenuLook.Text, HudAlign.Left, right - left - 4f * pad - c.TextWidth(readout, readoutSize));
        c.Text(readout, right - pad, bottom - height * 0.32f, readoutSize,
            focus || held ? MenuLook.Amber : MenuLook.Dim, HudAlign.Right);

        var trackLeft = left + pad;
        var trackRight = right - pad;
        var trackTop = top + height * 0.2f;
        // Tall rows get a track 6% of the height thick, but never thinner than 4 units.
        var trackWidth = Math.Max(4f, height * 0.06f);
        var trackSpan = trackRight - trackLeft;

        c.Rect(new Rect(trackLeft, trackTop, trackSpan, trackWidth), MenuLook.LineFaint);
        if (fraction > 0f)
        {
            c.Rect(new Rect(trackLeft, trackTop, trackSpan * fraction, trackWidth),
                focus || held ? MenuLook.Amber : MenuLook.Faded(MenuLook.Amber, 0.7f));
        }

        // One tick per step, the way a console's dial marks where it snaps, when there are few
        // enough to read and few enough to be worth drawing at all.
        var steps = slider.Step > 0f ? (int)MathF.Round((slider.Max - slider.Min) / slider.Step) : 0;
        // A range of 0 to 1 in steps of 0.25 gives steps = 4 and three inner ticks. One step has
        // nothing between its ends, and more than 20 ticks are not drawn.
        if (steps > 1 && steps <= 20)
        {
            for (var i = 1; i < steps; i++)
            {
                // Each tick is 1.5 wide, centred on its point, and reaches 3 units past the track
                // on both sides.
                c.Rect(new Rect(trackLeft + trackSpan * i / steps - 0.75f, trackTop - 3f, 1.5f, trackWidth + 6f), MenuLook.LineDim);
            }
        }

        var thumbWidth = held ? height * 0.16f : height * 0.11f;
        // The thumb is centred on the value's point along the track and vertically on the track's
        // middle.
        c.Plate(new Rect(trackLeft + trackSpan * fraction - thumbWidth / 2f, trackTop + trackWidth / 2f - height * 0.14f, thumbWidth, height * 0.28f),
            thumbWidth * 0.3f, focus || held ? MenuLook.Line : MenuLook.LineMid);
        // The returned rect spans exactly the drawn track, so a fraction taken across it lands on
        // the same value the fill shows.
        return Rect.MinMaxRect(trackLeft, top, trackRight, bottom);
    }

    /// <summary>The label, the word for the current setting, and a switch lit when it is on.</summary>
    internal static Rect Toggle(MenuCanvas c, Rect r, UIToggle toggle, bool focus)
    {
        var left = r.XMin();
        var right = r.XMax();
        var top = r.YMin();
        var bottom = r.YMax();
        var height = bottom - top;
        var lit = toggle.Value;
        var pad = height * 0.22f;
        var size = height * 0.26f;
        var middle = top + height / 2f;

        var pill = height * 0.9f;
        var slotWidth = height * 0.36f;
        var pillLeft = right - pad - pill;
        // The width of the word on show is measured so the label can be limited to stop short of
        // it.
        var wordWidth = c.TextWidth(lit ? toggle.On : toggle.Off, size);
        c.Text(toggle.Label, left + pad, middle, size, focus ? MenuLook.Line : MenuLook.Text,
            HudAlign.Left, pillLeft - left - 3f * pad - wordWidth);
        c.Text(lit ? toggle.On : toggle.Off, pillLeft - pad * 0.6f, middle, size,
            lit ? MenuLook.Amber : MenuLook.Dim, HudAlign.Right);

        var slot = new Rect(pillLeft, middle - slotWidth / 2f, pill, slotWidth);
        c.Plate(slot, slotWidth * 0.25f, MenuLook.Bay);
        c.Frame(slot, slotWidth * 0.25f, focus ? MenuLook.Line : MenuLook.LineDim);
        var dot = slotWidth - 6f;
        // With height 50, the slot is 18 tall, the knob 12 tall and 16.8 wide. It sits 3 units in
        // from the slot's right end when on, and from its left end when off.
        c.Plate(new Rect(lit ? pillLeft + pill - 3f - dot * 1.4f : pillLeft + 3f, middle - dot / 2f, dot * 1.4f, dot), dot * 0.25f,
            lit ? MenuLook.Amber : MenuLook.LineMid);
        return Rect.MinMaxRect(left, top, right, bottom);
    }

    /// <summary>Every option on its own pad, the lit one inking amber.</summary>
    internal static Rect Pick(MenuCanvas c, Rect r, UIPick pick, bool focus)
    {
        var left = r.XMin();
        var right = r.XMax();
        var top = r.YMin();
        var bottom = r.YMax();
        var height = bottom - top;
        var pad = height * 0.22f;
        var size = height * 0.26f;

        c.Text(pick.Label, left + pad, bottom - height * 0.32f, size,
            focus ? MenuLook.Line : MenuLook.Text, HudAlign.Left, right - left - 2f * pad);

        var rowLeft = left + pad;
        var rowRight = right - pad;
        Plates(c, Rect.MinMaxRect(rowLeft, top + height * 0.1f, rowRight, top + height * 0.46f), pick, focus, size * 0.9f);
        return Rect.MinMaxRect(rowLeft, top, rowRight, bottom);
    }

    /// <summary>One pad per option, the chosen one inked.</summary>
    /// <remarks>
    /// A swatch has no words to draw, so when the options are its colours the pad IS the colour
    /// and the mark is a line under it. A pad anyway would put a second frame round every colour
    /// and turn "which is lit" from one square inked amber into a choice between two squares.
    /// </remarks>
    internal static Rect Plates(MenuCanvas c, Rect r, UIPick pick, bool focus, float size)
    {
        var left = r.XMin();
        var top = r.YMin();
        var height = r.Height();
        var gap = height / 6f;
        var count = pick.Count;
        // For example, a 300-wide strip 36 high with 4 options has a gap of 6, and each cell is
        // (300 - 18) / 4 = 70.5 wide.
        var width = (r.Width() - gap * (count - 1)) / count;
        var chosen = pick.Value;
        var options = pick as UIChoice;
        var swatches = pick as UISwatches;

        for (var i = 0; i < count; i++)
        {
            var cell = new Rect(left + i * (width + gap), top, width, height);
            // A chosen index outside 0 to count - 1 marks no cell.
            var marked = i == chosen;
            if (swatches is not null)
            {
                c.Plate(cell, height * 0.2f, swatches.Colours[i]);
                c.Frame(cell, height * 0.2f, marked ? MenuLook.Line : MenuLook.LineDim);
                if (marked)
                {
                    // The mark is a 2-unit bar across the middle 60% of the cell, 4 units beyond
                    // its YMin edge, so it sits outside the swatch's own frame.
                    c.Rect(new Rect(left + i * (width + gap) + width * 0.2f, top - 4f, width * 0.6f, 2f),
                        focus ? MenuLook.Line : MenuLook.LineMid);
                }
            }
            else
            {
                c.Plate(cell, height * 0.2f, marked ? MenuLook.Faded(MenuLook.Amber, focus ? 0.9f : 0.7f) : MenuLook.Bay);
                c.Frame(cell, height * 0.2f, marked ? MenuLook.Amber : MenuLook.LineDim);
                // Any pick that is not swatches is read as a UIChoice, and its Options must have
                // at least Count entries.
                c.Text(options!.Options[i], left + i * (width + gap) + width / 2f, top + height / 2f,
                    size, marked ? MenuLook.Ink : MenuLook.Body, HudAlign.Centre, width - 6f);
            }
        }

        return r;
    }
}
