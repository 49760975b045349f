namespace ForgeUI;

using System;
using System.Collections.Generic;

using UnityEngine;

/// <summary>
/// The mission's objectives on the HUD: tagged objective lines with their
/// sub-objectives, the countdown timer, the players viewing the map, and
/// long warden messages.
///
/// Everything is re-laid out only when the objective set, the text size or
/// the width changed; a frame of the HUD draws pre-measured lines. Lines that
/// leave are struck through as they fade.
/// </summary>
public sealed class HudObjectives : HudWidget
{
	private const float ListWidth = 400f;

	private const float ListPadL = 16f;

	private const float ListPadR = 18f;

	/// <summary>
	/// How long a finished line strikes off; in a look, it is also the intel message's fade-out
	/// time.
	/// </summary>
	private const float StrikeSeconds = 0.6f;

	private const float SlideSeconds = 0.2f;

	private const float TagGap = 8f;

	private const float BoxPad = 10f;

	private const float BoxPadY = 8f;

	private const float IconColumn = 20f;

	private const float BarCap = 12f;

	private HudCanvas _canvas;

	private bool _primed;

	private HudAlign _align;

	/// <summary>The look to draw in; null draws the plain column.</summary>
	public HudLook Look { get; set; }

	/// <summary>
	/// Draw the objectives in a look: the list, the timer box and the warden
	/// message, each scaled by its own HUD setting.
	/// </summary>
	private void TickLook(HudElement hud, HudLook baseLook, float now)
	{
		var canvas = _canvas;

		// Per-element sizing: the objective list and the timer share one
		// scale, the warden message has its own.
		bool shown = GameHudSettings.Show(HudPart.Objective);
		var look = baseLook.Scaled(GameHudSettings.Scale(HudPart.Objective));
		var intelLook = baseLook.Scaled(GameHudSettings.Scale(HudPart.Intel));

		HudLookDraw.Begin(canvas, look, look.Prose);
		float s = HudLookDraw.Stage(canvas, look);
		float u = canvas.Unit;
		var objectives = UIKit.Objectives;

		var (x, _, top, _) = HudLookDraw.Screen(hud);
		bool bare = look.Panel == HudPanelStyle.Bare;
		// Hatched bars draw body-sized tags on a plain plate.
		bool hatched = look.Bar == HudBarStyle.Hatched;

		if ((Parts & ObjectiveParts.List) != 0)
		{
			// The look's sizes and its 366-point basis.
			TextPx = (hatched ? look.Body : look.Em) * look.Scale;
			SubPx = look.Body * look.Scale;
			HeaderPx = look.Meta * look.Scale;
			TagPx = (hatched ? look.Body : look.Meta) * look.Scale;
			Width = 366f * look.Scale;
			Cut = false; // the slab loses no word — it grows
			TagSpace = bare || hatched ? BarCap : 34f;

			// The same test as the plain path, plus the look itself.
			if (objectives.Version != _version || _px != TextPx || _width != Width || _unit != u
				|| _laidLook != look)
			{
				_unit = u;
				_laidLook = look;
				Lay(objectives, now, u);
			}

			if (shown)
				List(canvas, look, objectives, x + 80f * s, top - 44f * s, s, bare, hatched);
		}

		// The timer follows the objective part's visibility; the intel part has its own setting.
		if (shown && (Parts & ObjectiveParts.Timer) != 0 && objectives.TimerActive)
		{
			if (objectives.TimerText.Length > 0 || objectives.TimerTitle.Length > 0)
				Timer(canvas, look, objectives, top - look.TimerTop * s, s, bare, hatched);
		}

		if ((Parts & ObjectiveParts.Intel) != 0 && GameHudSettings.Show(HudPart.Intel))
		{
			// The intel part has its own stage scale, taken from its own size.
			float is_ = HudLookDraw.Stage(canvas, intelLook);
			canvas.Font = intelLook.Prose;
			Intel(canvas, intelLook, now, x + 80f * is_, top - 366f * is_, is_, bare, hatched);
		}

		canvas.End();
	}

	/// <summary>
	/// The list in a look: a panel (a plain plate when hatched) sized to the
	/// laid lines, stacked down from its top-left. Tags are chips, or plain
	/// words when bare or hatched, followed by their suffix; objective text
	/// in the look's prose; sub-objectives with a marker on the first one.
	/// </summary>
	private void List(HudCanvas c, HudLook look, GameObjectives objectives,
		float left, float top, float s, bool bare, bool hatched)
	{
		if (_text.Count == 0) return;

		// The panel height sums the same Height values the drawing loop steps by, so the panel
		// fits the rows.
		float w = ListWidth * s;
		float metaPx = look.Meta * look.Scale, emPx = (hatched ? look.Body : look.Em) * look.Scale;
		float subPx = look.Body * look.Scale;
		float panelPadY = (bare ? 0f : 13f) * 2 * s;
		float h = panelPadY;
		for (int i = 0; i < _text.Count; i++)
			h += Height(_kind[i], look, s, i);
		if (hatched)
			c.Plate(left + w / 2, top - h / 2, w, h, 0f, look.Plate);
		else
			HudLookDraw.Panel(c, look, left, top, w, h, s, bordered: true, titled: false, fill: -6f);
		if (look.EdgeRule > 0f)
			c.Rect(left - look.EdgeRule * s, top - h / 2, c.Unit, h, HudLookDraw.Faded(look.Text, 0.3f));

		float lx = left + (bare ? 0f : ListPadL) * s;
		float tops = top - (bare ? 0f : BarCap) * s;
		bool first = true;
		for (int i = 0; i < _text.Count; i++)
		{
			byte kind = _kind[i];
			float lh = Height(kind, look, s, i);
			float cy = tops - lh / 2;
			// Kinds 1 to 3 are tags. The uint cast turns kind 0 into a large value, so the heading
			// needs its own test.
			if ((uint)(kind - 1) <= 2 || kind == 0)
			{
				float tagX = lx;
				c.Tracking = look.TitleTracking;
				if (_text[i].Length > 0 && kind != 0)
				{
					c.Font = hatched ? look.Name : look.Label;
					float tagPx = hatched ? look.Body * look.Scale : metaPx;
					float tw = c.TextWidth(_text[i], tagPx, true);
					if (!bare && !hatched)
					{
						// The chip runs from tagX to 24 units past the tag's width, with the text
						// 12 units in; the suffix starts 10 units after the chip.
						c.Plate(tagX + tw / 2 + BarCap * s, cy, tw + 24 * s, lh - 2 * s, 0f, TagChip(look));
						c.Text(_text[i], tagX + BarCap * s, cy, tagPx, look.Text, HudAlign.Left, true);
						tagX += tw + 34 * s;
					}
					else
						tagX += c.Text(_text[i], tagX, cy, tagPx, look.Danger, HudAlign.Left, true) + BarCap * s;
					c.Font = look.Prose;
				}
				string after = kind == 0 ? _text[i] : _suffix[i];
				if (after.Length > 0)
					c.Text(after, tagX, cy, metaPx, look.Dim, HudAlign.Left, false);
				c.Tracking = 0f;
			}
			else if (kind == 4)
			{
				c.Font = look.Prose;
				c.Text(_text[i], lx, cy, emPx, look.Text, HudAlign.Left, look.BoldText);
			}
			else
			{
				// Only the first sub-objective line of the whole list gets the marker.
				if (first)
				{
					if (hatched)
					{
						HudLookDraw.Box(c, lx + 6 * s, cy, BarCap * s, BarCap * s, 1.5f * s, look.Objective);
						c.Rect(lx + 6 * s, cy, 6 * s, 6 * s, look.Objective);
					}
					else
						c.Rect(lx + 3 * s + BarCap * s / 2 + 1 * s, cy, 14 * s, bare ? c.Unit : 4 * s, look.Accent);
				}
				c.Font = look.Face;
				c.Text(_text[i], lx + 26 * s, cy, subPx, hatched && first ? look.Objective : look.Text, HudAlign.Left, false);
				c.Font = look.Prose;
				first = false;
			}
			tops -= lh;
		}
	}

	/// <summary>
	/// Row height of a laid line in the look. Example: with Meta 12 and s 1, a tag row is 22. A
	/// text row gets 6 more when it follows a non-text row, and a sub row gets 6 more when it
	/// follows a text row.
	/// </summary>
	private float Height(byte kind, HudLook look, float s, int index)
	{
		if (kind == 0 || (uint)(kind - 1) <= 2) // heading / objective tags
			return ((look.Bar == HudBarStyle.Hatched ? look.Body : look.Meta) + 10f) * s;
		if (kind == 4) // objective text
			return ((look.Bar == HudBarStyle.Hatched ? look.Body : look.Em) * 1.25f
				+ (index > 0 && _kind[index - 1] != 4 ? 6 : 0)) * s;
		return (look.Body + 8 + (index > 0 && _kind[index - 1] == 4 ? 6 : 0)) * s;
	}

	/// <summary>
	/// The danger colour at 55% brightness, opaque.
	/// </summary>
	private static Color TagChip(HudLook look) =>
		new Color(look.Danger.r * .55f, look.Danger.g * .55f, look.Danger.b * .55f, 1f);

	/// <summary>
	/// The countdown: its title then the clock, in its own box centred on the
	/// display's centre line; bare, two centred lines with the clock in the
	/// warning colour.
	/// </summary>
	private void Timer(HudCanvas c, HudLook look, GameObjectives objectives,
		float cy, float s, bool bare, bool hatched)
	{
		float metaPx = look.Meta * look.Scale, bigPx = look.Big * look.Scale;
		string title = objectives.TimerTitle, text = objectives.TimerText;

		c.Font = look.Label;
		c.Tracking = look.TitleTracking;
		float tw = title.Length > 0 ? c.TextWidth(title, metaPx, bold: false) : 0f;
		c.Font = hatched ? look.Name : look.Face;
		c.Tracking = look.NameTracking;
		float cw = text.Length > 0 ? c.TextWidth(text, bigPx, look.BoldFigures) : 0f;

		if (bare)
		{
			c.Font = look.Label;
			c.Tracking = look.TitleTracking;
			if (tw > 0f)
				c.Text(title, 0f, cy + bigPx * 0.5f * c.Unit, metaPx, look.Dim, HudAlign.Centre, false);
			c.Font = look.Face;
			c.Tracking = look.NameTracking;
			if (cw > 0f)
				c.Text(text, 0f, cy - metaPx * 0.3f * c.Unit, bigPx, look.Warn, HudAlign.Centre, false);
			c.Tracking = 0f;
			return;
		}

		// The box: title then clock, centred on the display's centre line.
		float h = (bigPx / look.Scale * 1.1f + 6) * s;
		float pw = tw + cw + (tw > 0f && cw > 0f ? 14 * s : 0f) + (hatched ? 28f : 44f) * s;
		HudLookDraw.Panel(c, look, -pw / 2f, cy + h / 2f, pw, h, s, bordered: true, titled: false, fill: -6f);

		float tx = -pw / 2f + (hatched ? 14f : 22f) * s;
		c.Font = look.Label;
		c.Tracking = look.TitleTracking;
		if (tw > 0f)
			tx += c.Text(title, tx, cy, metaPx, look.Objective, HudAlign.Left, false) + 14 * s;
		c.Font = hatched ? look.Name : look.Face;
		c.Tracking = look.NameTracking;
		if (cw > 0f)
			c.Text(text, tx, cy, bigPx, hatched ? look.Warn : look.Text, HudAlign.Left, look.BoldFigures);
		c.Tracking = 0f;
		c.Font = look.Prose;
	}

	/// <summary>
	/// The warden's last message: an optional icon and the "warden" heading,
	/// then up to three wrapped lines, on a plate (bare, between two
	/// hairlines). Shown for the message's own duration, fading in and out.
	/// The lines are wrapped here whenever the message or the unit changes.
	/// </summary>
	private void Intel(HudCanvas c, HudLook look, float now,
		float left, float top, float s, bool bare, bool hatched)
	{
		var intel = UIKit.Intel;
		float em = look.Em * look.Scale, metaPx = look.Meta * look.Scale;
		float lw = ListWidth * s;

		if (intel.Version != _intelVersion || _intelUnit != c.Unit)
		{
			if (intel.Version != _intelVersion)
			{
				_intelUntil = now + Math.Max(1f, intel.Duration);
				_intelFrom = now;
			}
			_intelVersion = intel.Version;
			_intelUnit = c.Unit;
			float u = c.Unit;
			// Wrapped to 366 points at the look's scale, measured in units because widths are
			// divided by the canvas unit, and to at most three lines.
			TextWrap.Lines(RichText.Plain(RichText.StripTags(intel.Text)).Trim(),
				t => c.TextWidth(t, em, true) / u, 366f * look.Scale, 3, _intelLines);
		}
		if (now >= _intelUntil || _intelLines.Count == 0) return;

		float appear = now - _intelFrom, ago = _intelUntil - now;
		// The message fades in over 0.3 s and out over the last StrikeSeconds. For example, 0.15 s
		// after arrival alpha is 0.5.
		c.Alpha = Ease.Clamp01(appear / 0.3f) * Ease.Clamp01(ago / StrikeSeconds);
		float lineH = (look.Em * 1.25f) * s;
		// Plate height: the heading row, one row per line, and BarCap or IconColumn of room.
		float height = (bare ? BarCap : IconColumn) * s + (look.Meta + 6) * s + _intelLines.Count * lineH;
		if (bare)
		{
			var mark = HudLookDraw.Faded(look.Text, 0.5f);
			c.Rect(left + lw / 2, top, lw, c.Unit, mark);
			c.Rect(left + lw / 2, top - height, lw, c.Unit, mark);
		}
		else
		{
			c.Plate(left + lw / 2, top - height / 2, lw, height, 0f, look.Plate);
			if (hatched)
				c.Rect(left + 2 * s, top - height / 2, 4 * s, height, look.Text);
			else if (look.Brackets)
				HudLookDraw.Brackets(c, look.Text, left, top, lw, height, s, 0f);
		}

		float lx = left + (bare ? 0f : hatched ? ListPadL : ListPadL) * s;
		float ty = top - (bare ? 6f : 9f) * s - (look.Meta + 6) * s / 2;
		c.Font = hatched ? look.Name : look.Label;
		c.Tracking = look.TitleTracking;
		string from = UIKit.Kit.Text("objectives.warden");
		float tx = lx;
		var icon = _intelIcon.Get(look);
		if (icon != null)
		{
			c.Icon(icon, tx + 9 * s, ty, ListPadR * s, ListPadR * s, bare ? look.Dim : look.Objective);
			tx += 24 * s;
		}
		c.Text(from, tx, ty, metaPx, bare || hatched ? look.Dim : look.Objective, HudAlign.Left, false);
		c.Tracking = 0f;
		c.Font = look.Prose;
		ty -= (look.Meta + 6) * s / 2;
		foreach (var line in _intelLines)
		{
			ty -= lineH / 2;
			c.Text(line, lx, ty, em, look.Text, HudAlign.Left, look.BoldText);
			ty -= lineH / 2;
		}
		c.Alpha = 1f;
	}

	/// <summary>Objectives' own type is the look's technical face.</summary>
	internal override UIKitFont DefaultFont => UIKitFont.Tech;

	/// <summary>Which of the pass's parts are drawn. Default: all three.</summary>
	public ObjectiveParts Parts { get; set; } = ObjectiveParts.All;

	private readonly LookSprite _intelIcon = new LookSprite("icon_objective_maze");

	private readonly List<string> _wrap = new List<string>();

	private readonly List<string> _text = new List<string>();

	private readonly List<string> _suffix = new List<string>();

	private readonly List<string> _shown = new List<string>();

	private readonly List<byte> _kind = new List<byte>();

	private readonly List<string> _marked = new List<string>();

	private readonly List<(int, int)> _spans = new List<(int, int)>();

	private readonly List<float> _since = new List<float>();

	private readonly Dictionary<string, float> _seen = new Dictionary<string, float>(StringComparer.Ordinal);

	private int _version = -1;

	private float _px = -1f;

	private float _width = -1f;

	/// <summary>Colour of the heading line and of tag suffixes.</summary>
	public Color HeaderColour { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.7f);

	/// <summary>The current (index 0) objective's tag.</summary>
	public Color MainTagColour { get; set; } = UIKitColors.Orange;

	/// <summary>Tier-1 (secondary) progression tags.</summary>
	public Color SecondaryTagColour { get; set; } = UIKitColors.Amber;

	/// <summary>Tier-2 (overload) progression tags.</summary>
	public Color OverloadTagColour { get; set; } = UIKitColors.Red;

	/// <summary>Objective text.</summary>
	public Color TextColour { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.95f);

	/// <summary>Sub-objective and progression text.</summary>
	public Color SubColour { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.72f);

	/// <summary>The terms the warden marked (<c>&lt;mark&gt;</c>) for the seat.</summary>
	public Color HighlightColour { get; set; } = UIKitColors.Orange;

	/// <summary>The panel behind the column; clear by default.</summary>
	public Color Backing { get; set; } = Color.clear;

	/// <summary>
	/// Accent bar along the column's edge, capped in the first tag's colour;
	/// clear by default.
	/// </summary>
	public Color AccentBar { get; set; } = Color.clear;

	/// <summary>Pixel size of the heading line.</summary>
	public float HeaderPx { get; set; } = 14;

	/// <summary>Pixel size of a tag line.</summary>
	public float TagPx { get; set; } = 14;

	/// <summary>Pixel size of a main objective line.</summary>
	public float TextPx { get; set; } = 16;

	/// <summary>Pixel size of a sub-objective and of trailing lines.</summary>
	public float SubPx { get; set; } = 14;

	/// <summary>Draw the progression heading. Default <c>true</c>.</summary>
	public bool ShowHeader { get; set; } = true;

	/// <summary>Slide a newly revealed line in. Default <c>true</c>.</summary>
	public bool Transition { get; set; } = true;

	/// <summary>Strike lines through as the warden completes them. Default <c>true</c>.</summary>
	public bool DoneStrike { get; set; } = true;

	/// <summary>Draw the countdown timer. Default <c>true</c>.</summary>
	public bool ShowTimer { get; set; } = true;

	/// <summary>Draw long warden messages. Default <c>true</c>.</summary>
	public bool ShowIntel { get; set; } = true;

	/// <summary>The intel message's colour.</summary>
	public Color IntelColour { get; set; } = UIKitColors.Orange;

	/// <summary>Column width in MGUI points (unscaled).</summary>
	public float Width { get; set; } = 400f;

	/// <summary>The main objective wraps to at most this many lines. Default 2.</summary>
	public int MainLines { get; set; } = 2;

	/// <summary>End lines with ".." instead of wrapping them. Default <c>true</c>.</summary>
	public bool Cut { get; set; } = true;

	/// <summary>Room kept between a tag and its suffix, in points.</summary>
	internal float TagSpace { get; set; } = 8f;

	internal HudObjectives()
	{
		PatchGroups.Ensure(PatchGroup.Objectives);
	}

	/// <summary>Corner cut of the backing panel, in points.</summary>
	public float Chamfer { get; set; }

	/// <summary>Icon beside the heading line.</summary>
	public Sprite HeaderIcon { get; set; }

	/// <summary>Icon beside tag lines.</summary>
	public Sprite TagIcon { get; set; }

	/// <summary>Draw a rule beneath the first line.</summary>
	public bool Ruler { get; set; }

	/// <summary>Icon drawn once per player viewing the map.</summary>
	public Sprite MapIcon { get; set; }

	internal override void Build(HudElement hud)
	{
		_canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
		// -1 forces a layout on the first tick.
		_version = -1;
		// Taking the current version means a message already present at build time is not shown.
		_intelVersion = UIKit.Intel.Version;
		_intelLines.Clear();
	}

	/// <summary>Forces the column's alignment; null follows the element's flow.</summary>
	public HudAlign? Align { get; set; }

	internal override void Tick(HudElement hud, float now, float dt)
	{
		// Nothing draws before Build creates the canvas, or when Begin declines.
		if (_canvas == null || !_canvas.Begin()) return;

		var look = Look;
		if (look != null) { TickLook(hud, look, now); return; }

		float u = _canvas.Unit;
		var objectives = UIKit.Objectives;
		// Re-lay when the objectives' version, the text size, the width or the canvas unit
		// changed; Lay records the first three itself.
		if (objectives.Version != _version || _px != TextPx || _width != Width || _unit != u)
		{
			_unit = u;
			Lay(objectives, now, u);
		}

		float textWidth = Width * u;
		bool timer = ShowTimer && objectives.TimerActive
			&& (objectives.TimerText.Length > 0 || objectives.TimerTitle.Length > 0);
		bool atlas = objectives.MapViewers > 0;

		var intel = UIKit.Intel;
		if (intel.Version != _intelVersion || _intelUnit != u)
		{
			if (intel.Version != _intelVersion)
				_intelUntil = now + Math.Max(1f, intel.Duration);
			_intelVersion = intel.Version;
			_intelUnit = u;
			var canvas = _canvas;
			TextWrap.Lines(RichText.Plain(RichText.StripTags(intel.Text)).Trim(),
				s => canvas.TextWidth(s, SubPx) / u, Width, 2, _intelLines);
		}
		bool intelShown = ShowIntel && now < _intelUntil && _intelLines.Count > 0;

		// ---- Column extents --------------------------------------------
		float height = 0f;
		// the lines still striking off, oldest first, crossed out below the last
		for (int i = 0; i < _goneAt.Count; i++)
			if (now - _goneAt[i] < StrikeSeconds) height += Line(_goneKind[i]);
		for (int i = 0; i < _text.Count; i++)
			height += Line(_kind[i]);
		// The timer, the map viewers and each intel line all take a sub-sized row, Line(5). The
		// ruler's 6 matches the 3 units above it and the 3 below it in the drawing loop.
		height += (timer ? Line(5) : 0f) + (atlas ? Line(5) : 0f)
			+ (Ruler ? 6f : 0f) + (intelShown ? _intelLines.Count * Line(5) : 0f);

		var (dirH, dirV) = HudFlow.Of(hud);
		// Negative horizontal flow right-aligns, positive flow left-aligns and zero centres,
		// unless Align forces a choice.
		_align = Align ?? (dirH < 0 ? HudAlign.Right : dirH > 0 ? HudAlign.Left : HudAlign.Centre);
		bool boxed = Backing.a > 0f || AccentBar.a > 0f;
		float inset = boxed ? BoxPad * u : 0f;
		// Vertical padding only when there is a box and something in it.
		float padY = boxed && height > 0f ? BoxPadY * u : 0f;
		// The icon column sits left of the text, so it is left out when the column is
		// right-aligned.
		float iconSpace = boxed && TagIcon != null && _align != HudAlign.Right ? IconColumn * u : 0f;
		float width = textWidth + iconSpace + inset * 2f;
		float boxHeight = height * u + 2f * padY;
		float left = ScreenMath.Span(dirH, width);
		float top = ScreenMath.Span(dirV, boxHeight) + boxHeight;
		float textX = _align == HudAlign.Right ? left + inset : left + inset + iconSpace;
		// x is the anchor the text aligns on: its right edge, its centre or its left edge.
		float x = _align == HudAlign.Right ? textX + textWidth
			: _align == HudAlign.Centre ? textX + textWidth / 2 : textX;
		float y = top - padY;
		if (height > 0f)
			Box(left, top, width, boxHeight, u);

		for (int i = 0; i < _text.Count; i++)
		{
			byte kind = _kind[i];
			float lineHeight = Line(kind) * u;
			y -= lineHeight / 2;
			float age = now - _since[i];
			// A new line starts BarCap units to the right and transparent, and settles within
			// SlideSeconds.
			float alpha = Transition && age < SlideSeconds ? Ease.OutCubic(age / SlideSeconds) : 1f;
			float offset = (1 - alpha) * BarCap * u;
			Draw(_text[i], _suffix[i], kind, x + offset, y, alpha, u);
			if (i == 0 && Ruler)
			{
				y -= lineHeight / 2 + 3f * u;
				_canvas.Rect(textX + textWidth / 2, y, textWidth, u,
					UIKitColors.Faded(UIKitColors.Cockpit, 0.15f));
				y -= 3f * u;
			}
			else y -= lineHeight / 2;
		}

		for (int i = 0; i < _gone.Count; i++)
		{
			float age = now - _goneAt[i];
			if (age >= StrikeSeconds) continue;
			float h = Line(_goneKind[i]) * u;
			y -= h / 2;
			// Struck text fades from 0.45 to 0 over StrikeSeconds (0.225 at 0.3 s) and drifts left
			// by up to BarCap units.
			float dim = 0.45f * (1f - age / StrikeSeconds);
			float shift = Transition ? age / StrikeSeconds * BarCap * u : 0f;
			float textPx = _goneKind[i] == 4 ? TextPx : SubPx;
			float tw = _canvas.Text(_gone[i],
				x - shift, y, textPx, UIKitColors.Faded(TextColour, dim), _align, false);
			// The strike-through grows across the finished line.
			float ruleX = _align == HudAlign.Right ? x - tw / 2
				: _align == HudAlign.Centre ? x : x + tw / 2;
			// The rule is centred on the text and reaches full width after 0.25 s, before the text
			// is gone.
			_canvas.Rect(ruleX, y,
				tw * Ease.OutCubic(Math.Min(1f, age / 0.25f)), u,
				UIKitColors.Faded(TextColour, dim));
			y -= h / 2;
		}

		if (timer)
		{
			float h = Line(5) * u;
			y -= h / 2;
			string title = objectives.TimerTitle;
			// The clock draws at the anchor. The title sits beside it, BoxPad units off, on the
			// side away from the aligned edge.
			float tw = objectives.TimerText.Length > 0
				? _canvas.Text(objectives.TimerText, x, y, SubPx,
					UIKitColors.Faded(UIKitColors.Amber, 0.95f), _align, true) : 0f;
			if (title.Length > 0)
			{
				float tx = _align == HudAlign.Right ? x - tw - BoxPad * u : x + tw + BoxPad * u;
				_canvas.Text(title, tx, y, HeaderPx, HeaderColour,
					_align == HudAlign.Right ? HudAlign.Right : HudAlign.Left, false);
			}
			y -= h / 2;
		}

		if (atlas)
		{
			float h = Line(5) * u;
			y -= h / 2;
			float tx = x;
			// Icons and the prompt advance away from the aligned edge, leftwards when
			// right-aligned.
			float step = _align == HudAlign.Right ? -1f : 1f;
			if (MapIcon != null)
			{
				for (int i = 0; i < objectives.MapViewers; i++)
				{
					_canvas.Icon(MapIcon, tx + step * 8 * u, y, 14 * u, 14 * u,
						UIKitColors.Faded(UIKitColors.Cockpit, 0.7f));
					tx += step * ListPadR * u;
				}
			}
			if (objectives.MapPrompt.Length > 0)
				_canvas.Text(objectives.MapPrompt, tx + step * 4 * u, y, HeaderPx, HeaderColour,
					_align == HudAlign.Right ? HudAlign.Right : HudAlign.Left, false);
			y -= h / 2;
		}

		if (intelShown)
		{
			float h = Line(5) * u;
			var colour = UIKitColors.Faded(IntelColour,
				Math.Clamp((_intelUntil - now) / 0.5f, 0f, 1f));
			for (int i = 0; i < _intelLines.Count; i++)
			{
				y -= h / 2;
				_canvas.Text(_intelLines[i], x, y, SubPx, colour, _align, false);
				y -= h / 2;
			}
		}

		_canvas.End();
	}

	private HudLook _laidLook;

	private float _intelFrom;

	private void Box(float left, float top, float width, float height, float u)
	{
		var canvas = _canvas;
		float chamfer = Chamfer * u;
		if (Backing.a > 0f)
			canvas.Plate(left + width / 2, top - height / 2, width, height, chamfer, Backing);
		if (AccentBar.a <= 0f) return;

		bool right = _align == HudAlign.Right;
		float ruleX = right ? left + width - u : left + u;
		// The bar stops short by the chamfer, at the top on the left edge and at the bottom on the
		// right edge.
		float ruleTop = top - (right ? 2f * u : chamfer + 2f * u);
		float ruleBottom = top - height + (right ? chamfer + 2f * u : 3f * u);
		// No bar is drawn when the box is too short for one.
		if (ruleTop <= ruleBottom) return;

		// The bar along the column's edge, two units wide.
		canvas.Rect(ruleX, (ruleTop + ruleBottom) / 2f, 2f * u,
			ruleTop - ruleBottom, AccentBar);

		// A cap at the bar's top in the first line's tag colour, when the
		// first line is a tag.
		byte first = _kind.Count > 0 && (uint)(_kind[0] - 1) <= 2 ? _kind[0] : (byte)0;
		if (first == 0) return;
		// The cap is BarCap units long, shortened to the bar's length.
		float markLength = Math.Min(BarCap * u, ruleTop - ruleBottom);
		canvas.Rect(ruleX, ruleTop - markLength / 2f, 2f * u, markLength,
			first switch { 2 => SecondaryTagColour, 3 => OverloadTagColour,
				_ => MainTagColour });
	}

	/// <summary>
	/// One laid line: its text in the kind's colour and size, its suffix in the heading colour 8
	/// units further on, and the kind's icon 15 units before the text. When right-aligned, the
	/// suffix sits at the edge and the text to its left.
	/// </summary>
	private void Draw(string text, string suffix, byte kind, float x, float y,
		float alpha, float u)
	{
		Color colour; float px; bool bold;
		switch (kind)
		{
			case 0: colour = HeaderColour; px = HeaderPx; bold = false; break;
			case 1: colour = MainTagColour; px = TagPx; bold = true; break;
			case 2: colour = SecondaryTagColour; px = TagPx; bold = true; break;
			case 3: colour = OverloadTagColour; px = TagPx; bold = true; break;
			case 4: colour = TextColour; px = TextPx; bold = false; break;
			default: colour = SubColour; px = SubPx; bold = false; break;
		}
		colour = UIKitColors.Faded(colour, alpha);
		var mark = kind == 0 ? HeaderIcon : (uint)(kind - 1) <= 2 ? TagIcon : null;
		float gap = text.Length > 0 && suffix.Length > 0 ? TagGap * u : 0f;
		float first = x;
		if (suffix.Length > 0 && _align == HudAlign.Right)
			first = x - _canvas.Text(suffix, x, y, HeaderPx,
				UIKitColors.Faded(HeaderColour, alpha), HudAlign.Right, false) - gap;
		var align = _align == HudAlign.Centre && suffix.Length > 0 ? HudAlign.Left : _align;
		float width = text.Length > 0 ? _canvas.Text(text, first, y, px, colour, align, bold) : 0f;
		if (suffix.Length > 0 && _align != HudAlign.Right)
			_canvas.Text(suffix, first + width + gap, y, HeaderPx,
				UIKitColors.Faded(HeaderColour, alpha), HudAlign.Left, false);
		if (mark == null) return;
		float iconX = _align == HudAlign.Right ? first - width - 15f * u
			: align == HudAlign.Centre ? x - width / 2 - 15f * u : x - 15f * u;
		_canvas.Icon(mark, iconX, y, 14 * u, 14 * u, colour);
	}

	/// <summary>
	/// Row height in points for each kind: its text size plus 6.
	/// </summary>
	private float Line(byte kind) => kind switch
	{
		0 => HeaderPx + 6,
		1 or 2 or 3 => TagPx + 6,
		4 => TextPx + 6,
		_ => SubPx + 6,
	};

	private void Lay(GameObjectives objectives, float now, float u)
	{
		_version = objectives.Version;
		_px = TextPx;
		_width = Width;
		// The highlight colour is read only here, so a change to HighlightColour alone shows at
		// the next re-layout.
		_highlight = ColorUtility.ToHtmlStringRGB(HighlightColour);

		// Snapshot the old lines before clearing; lines missing from the new layout are struck off
		// from this list.
		var previous = new List<(string Text, byte Kind)>(_text.Count);
		for (int i = 0; i < _text.Count; i++) previous.Add((_text[i], _kind[i]));
		_text.Clear(); _kind.Clear(); _suffix.Clear(); _since.Clear();
		_shown.Clear();

		string header = ShowHeader ? objectives.Header.Trim() : "";
		// A heading made only of rich-text tags counts as empty.
		if (RichText.StripTags(header).Trim().Length == 0) header = "";

		for (int i = 0; i < objectives.Count; i++)
		{
			var layer = objectives.Layer(i);
			if (!layer.Visible) continue;
			string tag = RichText.StripTags(layer.Tag).Trim();
			string suffix = WithoutTagEcho(header, tag);
			// Only the first visible layer is offered the heading. A heading still left after the
			// loop is added as a plain line.
			header = ""; // only one tag line may carry the heading
			if (tag.Length > 0 || suffix.Length > 0)
				AddTag(tag, (byte)(1 + (byte)layer.Tier), suffix, u);
			// With no main text, the sub text stands in as the main line and is not repeated as a
			// sub line. A main text equal to the sub text also drops the sub line.
			string words = layer.Main.Length > 0 ? layer.Main : layer.Sub;
			// At least one line even when MainLines is zero or negative; without Cut the line
			// count is unbounded.
			Add(words, 4, TextPx, Cut ? Math.Max(1, MainLines) : int.MaxValue, u);
			if (words != layer.Sub)
				Add(layer.Sub, 5, SubPx, Cut ? 1 : int.MaxValue, u);
		}
		// A heading no visible layer carried reads as a plain line.
		if (header.Length > 0)
			Add(header, 0, HeaderPx, Cut ? 1 : int.MaxValue, u);

		// The first progression line that adds something new.
		for (int i = 0; i < objectives.ProgressionCount; i++)
		{
			var line = objectives.Progression(i);
			string h = Fresh(line.Header) ? line.Header : "";
			string t = Fresh(line.Text) ? line.Text : "";
			// Parts already on screen are dropped. When both parts remain they are joined, e.g.
			// "Sector 2 · Find the key".
			string combined = h.Length > 0 && t.Length > 0 ? h + " · " + t : h + t;
			if (combined.Length == 0) continue;
			Add(combined, 5, SubPx, Cut ? 1 : int.MaxValue, u);
			// Only the first progression line with something new is shown.
			break;
		}

		// A line already shown keeps its time; on the first layout every line
		// starts settled, later a new line slides in from now.
		for (int i = 0; i < _text.Count; i++)
		{
			bool seen = _seen.TryGetValue(_text[i], out float was);
			// A line that was already laid keeps its start time. On the first layout every unseen
			// line gets -10 s, which puts its age far past SlideSeconds, so it draws settled.
			// After that, a new line starts at now and slides in.
			_since.Add(seen || !_primed ? (seen ? was : -10f) : now);
		}
		// Forget what is out of view, so going away and back slides in again.
		_seen.Clear();
		for (int i = 0; i < _text.Count; i++) _seen[_text[i]] = _since[i];

		// Lines that are gone are still struck off.
		if (_primed && DoneStrike)
			foreach (var line in previous)
				if (line.Kind >= 4 && !_seen.ContainsKey(line.Text))
				{
					_gone.Add(line.Text);
					_goneKind.Add(line.Kind);
					_goneAt.Add(now);
				}
		// Drop strikes that have run out.
		for (int i = _goneAt.Count - 1; i >= 0; i--)
			if (now - _goneAt[i] >= StrikeSeconds)
			{ _gone.RemoveAt(i); _goneKind.RemoveAt(i); _goneAt.RemoveAt(i); }
		_primed = true;
	}

	private float _unit = -1f;

	private readonly List<string> _gone = new List<string>();

	private readonly List<byte> _goneKind = new List<byte>();

	private readonly List<float> _goneAt = new List<float>();

	/// <summary>
	/// The heading without a trailing " - tag" when that part repeats the
	/// layer's tag; otherwise the heading as it is.
	/// </summary>
	private static string WithoutTagEcho(string header, string tag)
	{
		// Example: heading "Sector B - Reactor" with tag "REACTOR" gives "Sector B". Case is
		// ignored, and the text after the last " - " only has to start with the tag. A separator
		// at index 0 is ignored. A trimmed result has its rich-text tags removed.
		if (header.Length == 0 || tag.Length == 0) return header;
		string flat = RichText.StripTags(header);
		int echo = flat.LastIndexOf(" - ", StringComparison.Ordinal);
		if (echo <= 0 || !flat[(echo + 3)..].TrimStart().StartsWith(
			tag, StringComparison.OrdinalIgnoreCase))
			return header;
		return flat[..echo].TrimEnd();
	}

	/// <summary>
	/// The suffix wraps into the width left after the tag and TagSpace, never below 0. Its first
	/// line rides on the tag line; any further lines follow as kind 0 lines with no suffix.
	/// </summary>
	private void AddTag(string tag, byte kind, string suffix, float u)
	{
		int lines = 0;
		if (suffix.Length > 0)
		{
			float room = Width - (tag.Length > 0
				? _canvas.TextWidth(tag, TagPx, true) / u + TagSpace : 0f);
			Wrap(suffix, HeaderPx, Math.Max(0f, room), Cut ? 1 : int.MaxValue, u);
			suffix = _wrap.Count > 0 ? RichText.Plain(_wrap[0]) : "";
			lines = _wrap.Count;
		}
		_text.Add(RichText.Plain(tag));
		_kind.Add(kind);
		_suffix.Add(suffix);
		for (int i = 1; i < lines; i++)
		{
			_text.Add(RichText.Plain(_wrap[i]));
			_kind.Add(0);
			_suffix.Add("");
		}
	}

	private void Add(string text, byte kind, float px, int lines, float u)
	{
		string plain = Wrap(text, px, Width, lines, u);
		// Empty lines and lines already on screen are skipped. The kept line's key is recorded so
		// that later progression lines repeating it are dropped.
		if (plain.Length == 0 || !Fresh(plain)) return;
		// The header keeps its plain words; the body lines carry the marks.
		_shown.Add(Key(plain));
		for (int i = 0; i < _marked.Count; i++)
		{
			// Heading lines draw plain; the other kinds keep their highlight marks.
			_text.Add(kind == 0 ? RichText.Plain(_wrap[i]) : _marked[i]);
			_kind.Add(kind);
			_suffix.Add("");
		}
	}

	private string _highlight = "";

	/// <summary>
	/// Wrap marked text into <see cref="_marked"/> (the raw forms, marks
	/// intact) and return the plain text whose width keeps them together.
	/// </summary>
	private string Wrap(string raw, float px, float width, int lines, float u)
	{
		_marked.Clear();
		var marked = RichText.Highlights(raw, _spans);
		int lead = 0;
		while (lead < marked.Length && char.IsWhiteSpace(marked[lead])) lead++;
		string plain = marked.Trim();
		if (plain.Length == 0) return "";
		var canvas = _canvas;
		TextWrap.Lines(plain, s => canvas.TextWidth(s, px) / u, width, lines, _wrap);
		// Map each wrapped piece back onto the raw text so the marks travel
		// with the words they cover.
		int cursor = 0;
		// The cursor only moves forward, so a word that repeats is matched at its own later place,
		// not at an earlier copy.
		foreach (string piece in _wrap)
		{
			// A piece ending in '…' that cannot be found as it stands is searched for without that
			// last character, because the text itself does not contain it.
			string bare = piece.EndsWith('…')
				&& plain.IndexOf(piece, cursor, StringComparison.Ordinal) < 0
				? piece[..^1] : piece;
			int at = plain.IndexOf(bare, cursor, StringComparison.Ordinal);
			// If a piece still cannot be found, it is taken to start at the cursor, so the marks
			// keep moving forward.
			if (at < 0) at = cursor;
			_marked.Add(RichText.Mark(piece, lead + at, _spans, _highlight));
			cursor = at + bare.Length;
		}
		return plain;
	}

	// The warden message's lines, wrapped when the message or the unit changes.
	private readonly List<string> _intelLines = new List<string>();

	private int _intelVersion = -1;

	private float _intelUntil = float.NegativeInfinity;

	private float _intelUnit = -1f;

	/// <summary>
	/// Whether a line adds something new. A progression's header repeats the
	/// wording of the warden's own lines, so only text that is not already on
	/// screen is shown - the warden's words, not a second copy of them.
	/// </summary>
	private bool Fresh(string text)
	{
		string key = Key(RichText.StripTags(text));
		if (key.Length == 0) return false;
		// Containment in either direction counts as shown: "reach the lift" hides "Reach the lift
		// now", and the other way round.
		foreach (string shown in _shown)
			if (shown.Contains(key, StringComparison.Ordinal)
				|| key.Contains(shown, StringComparison.Ordinal))
				return false;
		return true;
	}

	/// <summary>Normalise for comparison - case and leading bullet/markers.</summary>
	private static string Key(string text)
	{
		// Example: "[2] - Reach the lift" gives "reach the lift". A '[' with no closing ']' ends
		// the stripping.
		string key = text.Trim();
		while (key.Length > 0)
		{
			if (key[0] == '[')
			{
				int close = key.IndexOf(']');
				if (close > 0) { key = key[(close + 1)..].TrimStart(); continue; }
			}
			if (key[0] != '>' && key[0] != '-' && key[0] != '\u2022') break;
			key = key[1..].TrimStart();
		}
		return key.ToLowerInvariant();
	}
}
