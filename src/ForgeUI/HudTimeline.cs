using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

// A horizontal timeline for playing back a recording. It has a progress bar you scrub,
// play/pause, step and skip buttons, a clock, and speed choices. Marks and spans can
// optionally be laid along it. Input comes from the pointer and the scroll wheel.
public sealed class HudTimeline : HudWidget
{
	// Sizes, in the kit's units.
	private const float Button = 34f;
	private const float TextPx = 20f;
	private const float SmallPx = 16f;
	private const float LaneRow = 20f;
	private const float LanePx = 14f;
	private const float TipRow = 32f;
	private const float SeekEverySeconds = 0.1f;

	private static readonly Color Track = new Color(0.871f, 0.886f, 0.875f, 0.22f);

	/// <summary>Whether the pointer is over the timeline's band or a drag is under way, so a
	/// host can tell clicks on the timeline apart from clicks meant for what lies under it.</summary>
	public bool Busy { get; private set; }

	public float Speed { get; set; } = 1f;

	/// <summary>The speeds offered, stepped through in order.</summary>
	public float[] Speeds { get; set; } = [0.25f, 0.5f, 1f, 2f, 4f, 8f];

	/// <summary>Named marks on the timeline; clicking one seeks to it.</summary>
	public List<TimelineMark> Marks { get; } = new();

	/// <summary>Spans of the timeline shown coloured - for example where a recording was
	/// paused, or a span a filter removed.</summary>
	public List<TimelineSpan> Spans { get; } = new();

	/// <summary>Named lanes a mark's <see cref="TimelineMark.Lane"/> refers to.</summary>
	public string[] Lanes { get; set; } = [];

	/// <summary>How far a skip button moves.</summary>
	public int SkipMs { get; set; } = 5000;

	/// <summary>Labels for the previous and next mark buttons, which a caller may localise.</summary>
	public string PreviousLabel { get; set; } = "<";

	public string NextLabel { get; set; } = ">";

	public uint DurationMs { get; set; }
	public uint PositionMs { get; set; }
	public bool Playing { get; set; }

	/// <summary>Called while the bar is dragged, so playback can follow the drag rather
	/// than snap at its end. Calls are limited to one per tenth of a second; releasing
	/// sends one at the final position.</summary>
	public Action<uint> Seek { get; set; }

	/// <summary>A mark was chosen. When set, a chosen mark is sent here rather than to
	/// <see cref="Seek"/>.</summary>
	public Action<uint> SeekMark { get; set; }

	public Action PlayPause { get; set; }

	/// <summary>Steps backwards or forwards, by direction.</summary>
	public Action<int> Step { get; set; }

	public Action<float> SpeedChosen { get; set; }

	/// <summary>Skips by a step in milliseconds, negative backwards.</summary>
	public Action<int> Skip { get; set; }

	/// <summary>Jumps to the previous or next mark, by direction.</summary>
	public Action<int> JumpMark { get; set; }

	public Color Colour { get; set; } = UIKitColors.Accent;

	/// <summary>The band behind the timeline; null uses the kit's shade.</summary>
	public Color? Backing { get; set; }

	/// <summary>Draws nothing behind the timeline.</summary>
	public bool Bare { get; set; }

	private HudCanvas _canvas;
	private bool _dragging;
	private uint _dragMs;
	/// <summary>
	/// The uint.MaxValue starting values here differ from any real time, so the first frame builds
	/// the clock and the first unforced seek is not dropped as unchanged.
	/// </summary>
	private uint _lastSentMs = uint.MaxValue;
	private float _lastSent;
	private uint _clockSeconds = uint.MaxValue;
	private uint _clockDuration = uint.MaxValue;
	private string _clock = "";
	private uint _clockWidthFor = uint.MaxValue;
	private float _clockWidth;
	/// <summary>
	/// At most eight speeds get a label and a chip; entries past the eighth in Speeds are never
	/// shown.
	/// </summary>
	private readonly string[] _speedTexts = new string[8];
	/// <summary>
	/// Compared by reference below, so assigning a new Speeds array relabels the chips, but editing
	/// entries of the same array in place does not.
	/// </summary>
	private float[] _speedsShown = Array.Empty<float>();

	// Allocated once, not per frame.
	private readonly Func<int, uint> _markTime;

	internal HudTimeline() => _markTime = index => Marks[index].TimeMs;

	/// <summary>
	/// At most three lanes are drawn, and a null Lanes counts as none, so any further names are
	/// ignored.
	/// </summary>
	private int LaneCount => Math.Min(Lanes?.Length ?? 0, 3);

	// The band's height is fixed and does not depend on the screen. Each lane past the
	// first adds a row.
	private float BandHeight => 136f + Math.Max(0, LaneCount - 1) * LaneRow;

	/// <summary>The band's height, for a host laying something out above it.</summary>
	public float Height => BandHeight + UIKit.SafeMargin;

	internal override void Build(HudElement hud)
	{
		hud.Effects = false;
		_canvas = new HudCanvas(hud, -100, -50, -5, -20);
	}

	internal override void Tick(HudElement hud, float now, float dt)
	{
		if (_canvas is null || !_canvas.Begin()) return;
		if (!HudPointer.ScreenBounds(hud, out float left, out float bottom,
			out float right, out float top))
		{
			_canvas.End();
			return;
		}

		float barHeight = BandHeight;
		int lanes = LaneCount;
		// The lane names sit left of the bar, which starts past the widest of them.
		float tagWidth = 0;
		for (int i = 0; i < lanes; i++)
			tagWidth = Math.Max(tagWidth, _canvas.TextWidth(Lanes[i], LanePx, false) + LanePx);

		float marginY = bottom + UIKit.SafeMargin;
		float centreX = (left + right) / 2f;
		float cy = marginY + barHeight / 2f;
		float width = right - left - UIKit.SafeMargin * 2f;

		float rowX = left + UIKit.SafeMargin + SmallPx;
		float barX = rowX + tagWidth;
		float barW = width - TipRow - tagWidth;
		float controls = marginY + TipRow;
		// With lanes, the band grows by one row per lane, so the bar lands at the same height
		// whatever the count: 136 - 32 - 22 - 20 = 62 for one lane, 176 - 32 - 22 - 60 = 62 for
		// three.
		float barY = lanes == 0 ? marginY + 70f : marginY + barHeight - TipRow - 22f - lanes * LaneRow;

		// Counting a drag keeps the timeline busy after the pointer leaves the band, until the
		// drag is released.
		Busy = HudPointer.Over(hud, centreX, cy, width, barHeight) || _dragging;

		if (!Bare)
		{
			_canvas.Plate(centreX, cy, width, barHeight, 12f, Backing ?? UIKitColors.Shade);
			_canvas.Frame(centreX, cy, width, barHeight, 12f,
				UIKitColors.Faded(UIKitColors.Line, 0.5f));
		}

		// While dragging, the handle and clock follow the pointer rather than waiting for playback
		// to catch up.
		uint shownMs = _dragging ? _dragMs : PositionMs;
		float position = TimelineMath.Fraction(shownMs, DurationMs);

		// A rectangle is positioned by its middle.
		_canvas.Rect(barX + barW / 2f, barY, barW, 4f, Track);
		if (position > 0f)
			_canvas.Rect(barX + barW * position / 2f, barY, barW * position, 4f, Colour);

		// Each span is drawn from its two ends.
		foreach (TimelineSpan span in Spans)
		{
			float from = barX + TimelineMath.Fraction(span.FromMs, DurationMs) * barW;
			float to = barX + TimelineMath.Fraction(span.ToMs, DurationMs) * barW;
			// Spans that are empty or reversed draw nothing.
			if (to <= from) continue;
			_canvas.Rect((from + to) / 2f, barY - 6f, to - from, 3f, span.Colour);
		}

		for (int lane = 0; lane < lanes; lane++)
		{
			_canvas.Text(Lanes[lane], rowX, LaneY(barY, lane, lanes), LanePx,
				UIKitColors.Faded(UIKitColors.Text, 0.75f), HudAlign.Left, false);
		}

		// The bar's hit area runs from just below the bar up past the lanes.
		float levelsBottom = lanes > 0 ? LaneY(barY, 0, lanes) + 10f : barY + LanePx;
		bool onBar = HudPointer.Over(hud, barX + barW / 2f,
			(barY - LanePx + levelsBottom) / 2f, barW + 16f, levelsBottom - barY + LanePx);
		HudPointer.Position(hud, out float pointerX, out _);
		// No mark is hovered during a drag, so sweeping past marks neither shows a tip nor lets a
		// mark take the press.
		int nearest = onBar && !_dragging
			? TimelineMath.NearestMark(pointerX, barX, barW, DurationMs, Marks.Count, _markTime, 6f)
			: -1;

		for (int i = 0; i < Marks.Count; i++)
		{
			TimelineMark mark = Marks[i];
			float mx = barX + TimelineMath.Fraction(mark.TimeMs, DurationMs) * barW;
			bool hover = i == nearest;
			if (lanes == 0)
			{
				_canvas.Rect(mx, barY + (hover ? 11f : 8f), hover ? 5f : 3f,
					hover ? 14f : 9f, mark.Colour);
				continue;
			}

			// LaneY clamps the lane, so a mark whose lane is out of range is drawn in the nearest
			// lane.
			Shape(mark.Shape, mx, LaneY(barY, mark.Lane, lanes), hover ? 18f : 13f, mark.Colour);
		}

		// The playhead, drawn after the marks so it sits over them.
		float handle = barX + barW * position;
		_canvas.Rect(handle, barY, 4f, 20f, UIKitColors.Bright);

		if (nearest >= 0)
		{
			TimelineMark mark = Marks[nearest];
			float markPx = barX + TimelineMath.Fraction(mark.TimeMs, DurationMs) * barW;
			// The tip shows the mark's label with its time.
			string note = mark.Label.Length > 0
				? mark.Label + "  " + TimelineMath.Clock(mark.TimeMs)
				: TimelineMath.Clock(mark.TimeMs);
			// Capping the width at barW keeps the clamp's lower bound at or below its upper bound;
			// Math.Clamp throws when they cross.
			float noteWidth = Math.Min(_canvas.TextWidth(note, SmallPx, false) + 20f, barW);
			float noteX = Math.Clamp(markPx, barX + noteWidth / 2f, barX + barW - noteWidth / 2f);
			float tipY = marginY + barHeight - SmallPx;
			_canvas.Plate(noteX, tipY, noteWidth, 28f, 6f, Backing ?? UIKitColors.Shade);
			_canvas.Rect(noteX - noteWidth / 2f + 1.5f, tipY, 3f, 28f, mark.Colour);
			_canvas.Text(_canvas.FitText(note, SmallPx, false, noteWidth - 20f),
				noteX, tipY, SmallPx, UIKitColors.Bright, HudAlign.Centre, false);
		}

		// A press on the bar seeks at once and forces the send, skipping the throttle, so the
		// first move is never dropped.
		if (HudPointer.Pressed && onBar)
		{
			if (nearest >= 0)
			{
				// A mark seeks straight away rather than starting a drag.
				if (SeekMark is not null)
					SeekMark(Marks[nearest].TimeMs);
				else
					Send(Marks[nearest].TimeMs, now, true);
			}
			else
			{
				_dragging = true;
				_dragMs = TimelineMath.At(pointerX, barX, barW, DurationMs);
				Send(_dragMs, now, true);
			}
		}

		if (_dragging)
		{
			if (HudPointer.Held)
			{
				_dragMs = TimelineMath.At(pointerX, barX, barW, DurationMs);
				Send(_dragMs, now, false);
			}
			else
			{
				// Release always sends the final drag position, even if the throttle dropped the
				// last moves.
				_dragging = false;
				Send(_dragMs, now, true);
			}
		}

		// A wheel over the timeline seeks a second per notch.
		float wheel = UnityEngine.Input.mouseScrollDelta.y;
		if (Busy && HudPointer.Shown && wheel != 0 && !_dragging)
		{
			// The sum is computed as long so that a backward scroll near the start clamps to 0
			// rather than wrapping the uint: 500 ms with one notch back gives -500, sent as 0.
			Send((uint)Math.Clamp(PositionMs + (long)Math.Round(wheel) * 1000L, 0, DurationMs),
				now, true);
		}

		// Skip, step, play/pause, step and skip, in the controls row under the bar.
		float x = rowX + 17f;
		if (Skip is not null)
		{
			if (Pressable(hud, x, controls)) Skip(-SkipMs);
			// Integer division: 5000 shows "-5", and 2500 shows "-2".
			_canvas.Text("-" + (SkipMs / 1000), x, controls, SmallPx, UIKitColors.Text, HudAlign.Centre, true);
			x += 44f;
		}

		if (Pressable(hud, x, controls)) Step?.Invoke(-1);
		_canvas.Rect(x - 8f, controls, 3f, LanePx, UIKitColors.Text);
		_canvas.Sprite(UIKitSprites.Arrow(ArrowDirection.Left), x + 3f, controls, LanePx, LanePx, UIKitColors.Text, 0);
		x += 44f;

		// The play glyph is nudged right so it looks centred.
		if (Pressable(hud, x, controls)) PlayPause?.Invoke();
		if (Playing)
		{
			_canvas.Rect(x - 5f, controls, 5f, SmallPx, Colour);
			_canvas.Rect(x + 5f, controls, 5f, SmallPx, Colour);
		}
		else
		{
			_canvas.Sprite(UIKitSprites.Arrow(ArrowDirection.Right), x + 1f, controls, 18f, 18f, Colour, 0);
		}
		x += 44f;

		if (Pressable(hud, x, controls)) Step?.Invoke(1);
		_canvas.Sprite(UIKitSprites.Arrow(ArrowDirection.Right), x - 3f, controls, LanePx, LanePx, UIKitColors.Text, 0);
		_canvas.Rect(x + 8f, controls, 3f, LanePx, UIKitColors.Text);
		if (Skip is not null)
		{
			x += 44f;
			if (Pressable(hud, x, controls)) Skip(SkipMs);
			_canvas.Text("+" + (SkipMs / 1000), x, controls, SmallPx, UIKitColors.Text, HudAlign.Centre, true);
		}

		uint shownSec = shownMs / 1000;
		// The clock text is rebuilt only when the shown whole second or the duration changes, not
		// every frame.
		if (shownSec != _clockSeconds || DurationMs != _clockDuration)
		{
			_clockSeconds = shownSec;
			_clockDuration = DurationMs;
			_clock = TimelineMath.Clock(shownMs) + " / " + TimelineMath.Clock(DurationMs);
		}

		// The clock follows the last control's right edge.
		float clockRight = x + 17f + 18f;
		_canvas.Text(_clock, clockRight, controls, TextPx, UIKitColors.Bright, HudAlign.Left, true);

		if (JumpMark is not null)
		{
			// The mark buttons sit past the clock. Measuring the clock at the duration
			// rather than the current time keeps them from creeping as the recording plays.
			if (_clockWidthFor != DurationMs)
			{
				_clockWidthFor = DurationMs;
				_clockWidth = _canvas.TextWidth(TimelineMath.Clock(DurationMs) + " / " + TimelineMath.Clock(DurationMs), TextPx, true);
			}

			// The current clock is measured too, in case it comes out wider than the one measured
			// at the duration.
			float markX = clockRight + Math.Max(_clockWidth, _canvas.TextWidth(_clock, TextPx, true)) + 24f;
			if (TextButton(ref markX, controls, PreviousLabel)) JumpMark(-1);
			if (TextButton(ref markX, controls, NextLabel)) JumpMark(1);
		}

		float[] speeds = Speeds ?? Array.Empty<float>();
		if (speeds != _speedsShown)
		{
			_speedsShown = speeds;
			for (int i = 0; i < speeds.Length && i < _speedTexts.Length; i++)
				_speedTexts[i] = TimelineMath.Speed(speeds[i]);
		}

		float chipX = barX + barW;
		for (int i = Math.Min(speeds.Length, _speedTexts.Length) - 1; i >= 0; i--)
		{
			// Speeds are floats, so they are compared with a tolerance rather than exactly.
			bool current = Math.Abs(speeds[i] - Speed) < 0.001f;
			// Clicking the chip of the current speed calls nothing.
			if (_canvas.Button(ref chipX, controls, _speedTexts[i], current, UIKitColors.Accent, true) && !current)
				SpeedChosen?.Invoke(speeds[i]);
		}

		_canvas.End();
	}

	/// <summary>A square button centred at a point. It is drawn with its hover and press
	/// cue and returns whether it was clicked.</summary>
	private bool Pressable(HudElement hud, float x, float y)
	{
		bool hover = HudPointer.Hover(hud, x, y, Button, Button);
		_canvas.Plate(x, y, Button, Button, 8f, UIKitColors.Shade);
		_canvas.Pointed(x, y, Button, Button, 8f, UIKitColors.Accent, hover,
			HudPointer.PressedOn(hud, x, y, Button, Button), false, true);
		return HudPointer.Click(hud, x, y, Button, Button, true);
	}

	private bool TextButton(ref float left, float y, string text)
	{
		float width = _canvas.ButtonWidth(text);
		float right = left + width;
		left = right + 10f;
		return _canvas.Button(ref right, y, text, false, UIKitColors.Accent, true);
	}

	/// <summary>
	/// Lane 0 is placed farthest from the bar and the last lane nearest it. With three lanes, lane
	/// 0 sits at barY + 14 + 40 and lane 2 at barY + 14.
	/// </summary>
	private static float LaneY(float barY, int lane, int lanes)
		=> barY + LanePx + (lanes - 1 - Math.Clamp(lane, 0, lanes - 1)) * LaneRow;

	private void Shape(TimelineShape shape, float x, float y, float size, Color colour)
	{
		switch (shape)
		{
			case TimelineShape.Triangle:
				_canvas.Sprite(UIKitSprites.Arrow(ArrowDirection.Down), x, y, size, size, colour, 0);
				break;
			case TimelineShape.Cross:
				_canvas.Line(x - size * 0.4f, y - size * 0.4f, x + size * 0.4f, y + size * 0.4f, 2f, colour);
				_canvas.Line(x - size * 0.4f, y + size * 0.4f, x + size * 0.4f, y - size * 0.4f, 2f, colour);
				break;
			case TimelineShape.Plus:
				_canvas.Rect(x, y, size * 0.8f, 2.5f, colour);
				_canvas.Rect(x, y, 2.5f, size * 0.8f, colour);
				break;
			case TimelineShape.Diamond:
				_canvas.Sprite(UIKitSprites.Pixel, x, y, size * 0.6f, size * 0.6f, colour, 45f);
				break;
			case TimelineShape.Square:
				_canvas.Rect(x, y, size * 0.6f, size * 0.6f, colour);
				break;
			// Unknown shapes are drawn as an upright tick.
			default:
				_canvas.Rect(x, y, 3f, size, colour);
				break;
		}
	}

	// Unforced seeks are skipped when the position is unchanged or the last one was too
	// recent. A handler that throws is reported rather than breaking the frame.
	private void Send(uint ms, float now, bool force)
	{
		// Example: a drag held still sends nothing more, and a moving drag sends at most once per
		// 0.1 s.
		if (!force && (ms == _lastSentMs || now - _lastSent < SeekEverySeconds)) return;
		// These are updated before the call, so a handler that throws still counts as sent, and an
		// unforced repeat of the same position is not retried.
		_lastSentMs = ms;
		_lastSent = now;
		try
		{
			Seek?.Invoke(ms);
		}
		catch (Exception ex)
		{
			Plugin.Error("ui-time-bar-seek-failed", "Time bar '" + Id + "' seek failed: " + ex);
		}
	}
}
