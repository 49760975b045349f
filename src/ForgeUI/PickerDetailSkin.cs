using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace ForgeUI;

// The details panel, drawn into the picker's own info box.
internal sealed class PickerDetailSkin
{
	private readonly MenuCanvas _canvas;
	private readonly MenuCanvas _rows;
	private readonly Rect _box;
	// The coloured strip of the card, as a share of its height.
	private const float SchemeWidth = 0.22f;
	private const int MaxBadges = 12;
	private const int MaxReadouts = 4;
	private float _rowsX, _rowsWidth, _rowHeight, _schemeRowsTop, _rowsTop;
	private int _rowsFirst, _rowsRoom;
	private readonly StringBuilder _body = new();

	private PickerDetailSkin(MenuCanvas canvas, MenuCanvas rows, Rect box)
	{
		_canvas = canvas;
		_rows = rows;
		_box = box;
	}

	// Makes the skin if this box has the pieces it needs, else null and the game's box is kept.
	internal static PickerDetailSkin On(CellMenu.CM_ScrollWindowInfoBox box)
	{
		// Falls back to any sprite under the box, inactive ones included, when the box has no main
		// icon.
		var plate = box.m_infoMainIcon ?? box.GetComponentInChildren<SpriteRenderer>(true);
		var words = box.m_infoDescriptionText ?? box.m_infoMainTitleText;
		if (plate == null || words == null)
		{
			Plugin.Error("ui-pickers-details-box-has-no-sprite", "The picker's details box has no sprite or text to draw with; it shows the game's box.");
			return null;
		}
		var area = MenuCanvas.BoxIn(box.transform, box.m_collider, new Rect(-300f, -350f, 600f, 700f));
		// The details draw one order above the box's top order, and the rows 1000 further up so
		// they stay above the details canvas.
		var top = MenuCanvas.TopOrder(box) + 1;
		return new PickerDetailSkin(
			new MenuCanvas(box.transform, "ForgeUI.Details", plate, words, top),
			new MenuCanvas(box.transform, "ForgeUI.DetailRows", plate, words, top + 1000),
			area);
	}

	internal void Destroy()
	{
		_canvas.Destroy();
		_rows.Destroy();
	}

	internal void Draw(PickerInfo info, string warning)
		=> Draw(info, warning, null, default, null);

	// Draws the details into the box; with a panel and a hit list it draws the panel view and fills the list
	// with each clickable area.
	internal void Draw(PickerInfo info, string warning, PickerPanel panel, PickerPanelView view, List<PickerHit> hits)
	{
		// Cleared first, so the caller's list only holds the areas of this draw.
		hits?.Clear();
		var canvas = _canvas;
		var area = _box;
		var w = area.width;
		var h = area.height;
		// At least 12 units, else 4% of the width; a 600-wide box gets 24.
		var pad = Math.Max(12f, w * 0.04f);
		var x = area.xMin + pad;
		var inner = w - 2f * pad;

		canvas.Begin();
		canvas.Plate(area, 0f, MenuLook.Ink);

		// Both are needed for the panel view; with either one missing, the plain details are
		// drawn.
		if (panel != null && hits != null)
		{
			DrawPanel(info, warning, panel, view, hits, x, inner, pad);
			canvas.End();
			return;
		}
		// The plain view empties the row canvas so rows from an earlier panel view don't stay on
		// screen.
		_rows.Clear();

		var hero = new Rect(x, area.yMax - pad - h * 0.40f, inner, h * 0.40f);
		Hero(info, hero, h);
		var y = hero.yMin - h * 0.045f;

		// The type line with a dot in its tint, then the title under it.
		if (info.Subtitle.Length > 0)
		{
			var dot = h * 0.02f;
			var tint = info.Accent ?? MenuLook.Dim;
			canvas.Rect(new Rect(x, y - dot / 2f, dot, dot), tint, 0f);
			canvas.Text(info.Subtitle, x + dot * 1.7f, y, h * 0.030f, tint, HudAlign.Left,
				inner - dot * 1.7f, false, true);
		}
		y -= h * 0.065f;

		// When 60% of the title's full-size width overflows the line, it wraps at a smaller size
		// in a box about two lines high.
		if (canvas.TextWidth(info.Title, h * 0.065f) * 0.6f > inner)
			canvas.Paragraph(info.Title, Rect.MinMaxRect(x, y - h * 0.05f, x + inner, y + h * 0.035f),
				h * 0.040f, MenuLook.Line, false);
		else
			canvas.Text(info.Title, x, y, h * 0.065f, MenuLook.Line, HudAlign.Left, inner, false, true);
		y -= h * 0.070f;

		// The item's small symbols as ruled-in boxes in one row, only if it has any.
		var badges = Math.Min(info.Badges.Count, MaxBadges);
		if (badges > 0)
		{
			var side = h * 0.056f;
			var gap = side * 0.2f;
			for (var i = 0; i < badges; i++)
			{
				var cell = new Rect(x + i * (side + gap), y - side / 2f, side, side);
				canvas.Plate(cell, side * SchemeWidth, MenuLook.Raised);
				canvas.Frame(cell, side * SchemeWidth, MenuLook.Line);
				var symbol = info.Badges[i];
				if (symbol != null) canvas.Picture(symbol, MenuCanvas.Inset(cell, side * 0.24f), MenuLook.Line);
			}
			y -= side / 2f + h * 0.035f;
		}
		else
			y += h * 0.02f;

		// Up to four gauges side by side at the bottom; the warning, the stats and the body fill the space above them.
		var readouts = Math.Min(info.Readouts.Count, MaxReadouts);
		var readHeight = h * 0.15f;
		// The body's lower limit. With gauges it sits above their row plus a 3% gap: h 700 and pad
		// 24 give yMin + 24 + 105 + 21 = yMin + 150.
		var floor = readouts > 0 ? area.yMin + pad + readHeight + h * 0.030f : area.yMin + pad;
		canvas.Rect(new Rect(x, y + h * 0.012f, inner, 1.5f), MenuLook.LineDim, 0f);
		_body.Clear();
		if (!string.IsNullOrEmpty(warning))
			_body.Append("<color=#FF6B6B>").Append(RichText.Plain(warning)).Append("</color>\n\n");
		Stats(_body, info.Stats);
		_body.Append(info.Body);
		// The body is drawn only when there is text and room is left above the floor.
		if (_body.Length > 0 && y > floor)
			canvas.Paragraph(_body.ToString(), Rect.MinMaxRect(x, floor, x + inner, y),
				h * 0.027f, MenuLook.Body, true);

		if (readouts > 0)
		{
			var gap = w * 0.02f;
			// The columns share the width less the gaps: inner 552 with 4 gauges and a gap of 12
			// gives (552 - 36) / 4 = 129.
			var column = (inner - gap * (readouts - 1)) / readouts;
			for (var i = 0; i < readouts; i++)
				Readout(canvas, info.Readouts[i], new Rect(x + i * (column + gap), area.yMin + pad, column, readHeight));
		}

		canvas.End();
	}

	// The item in one plate: a glow in its accent when it has no colour, its colour as a strip along the bottom,
	// the icon above it, brackets at the corners.
	private void Hero(PickerInfo info, Rect hero, float H)
	{
		var canvas = _canvas;
		canvas.Plate(hero, 14f, MenuLook.Bay);
		// The glow shows only with an accent and no swatch, so it never sits behind a colour
		// strip.
		if (info.Accent != null)
		{
			var tint = info.Accent.Value;
			if (info.Swatch == null)
			{
				var glow = Math.Min(hero.width, hero.height) * 1.05f;
				canvas.Picture(UIKitSprites.GlowBlob,
					new Rect(hero.center.x - glow / 2f, hero.center.y - glow / 2f, glow, glow),
					MenuLook.Faded(tint, 0.30f));
			}
		}
		var icon = PickerSkin.Picture(info.Icon);
		var art = MenuCanvas.Inset(hero, H * 0.035f);
		if (info.Swatch is { } swatch)
		{
			// Alpha is forced to 1, so a see-through swatch still draws a solid strip.
			var strip = new Color(swatch.r, swatch.g, swatch.b, 1f);
			// Without an icon the strip fills the whole art area. With one it takes the bottom 22%
			// and the icon gets the space above it.
			var stripRect = icon == null
				? art
				: Rect.MinMaxRect(art.xMin, art.yMin, art.xMax, art.yMin + art.height * SchemeWidth);
			canvas.Plate(stripRect, 12f, strip);
			canvas.Frame(stripRect, 12f, MenuLook.LineMid);
			if (icon != null) art = Rect.MinMaxRect(art.xMin, stripRect.yMax + H * 0.01f, art.xMax, art.yMax);
		}
		if (icon != null) canvas.Icon(icon, art, Color.white);
		Brackets(canvas, MenuCanvas.Inset(hero, 8f));
	}

	// The panel view: the hero, the title and type, a page of colour schemes, a page of controls, then the body text.
	private void DrawPanel(PickerInfo info, string warning, PickerPanel panel,
		PickerPanelView view, List<PickerHit> hits, float x, float inner, float pad)
	{
		var canvas = _canvas;
		var area = _box;
		var H = area.height;
		var y = area.yMax - pad;
		// Without an icon or a swatch there is no hero, and the title starts at the top.
		if (info.Icon != null || info.Swatch != null)
		{
			var hero = new Rect(x, y - H * 0.34f, inner, H * 0.34f);
			Hero(info, hero, H);
			y = hero.yMin;
		}
		y -= H * 0.040f;
		var titleSize = H * 0.048f;
		canvas.Text(info.Title, x, y - titleSize * 0.2f, titleSize, MenuLook.Line, HudAlign.Left, inner, false, false);
		y -= titleSize * 1.05f;
		if (info.Subtitle.Length > 0)
		{
			var small = H * 0.026f;
			canvas.Text(info.Subtitle, x, y, small, info.Accent ?? MenuLook.Dim, HudAlign.Left, inner, false, false);
			y -= small * 1.6f;
		}
		y -= H * 0.012f;

		var rowSize = H * 0.024f;
		var rowH = H * 0.075f * panel.RowScale;
		var schemes = panel.Schemes.Count;
		var floor = area.yMin + pad;

		// Colour schemes, one page of tiles at a time, as many across as fit.
		_rowsX = x;
		_rowsWidth = inner;
		_rowHeight = rowH;
		// Reset so that DrawControls draws no plain control rows when this panel has no controls.
		_rowsRoom = 0;
		if (schemes > 0)
		{
			var between = inner * 0.025f;
			// Counts how many tiles fit across, at least 1. Inner 552 with H 700 gives a gap of
			// 13.8 and a tile of 154, so (565.8 / 167.8) gives 3 columns.
			var columns = Math.Max(1, (int)((inner + between) / (H * SchemeWidth + between)));
			var pages = (schemes + columns - 1) / columns;
			// Clamped so a page kept in the view from a longer list can't run past the last page.
			var page = Math.Clamp(view.SchemePage, 0, pages - 1);
			Heading(panel.SchemesTitle, x, inner, y, rowSize, page, pages, PickerHitKind.SchemePage, hits);
			y -= rowSize * 1.6f;
			var cardHeight = H * 0.130f;
			var cardWidth = (inner - between * (columns - 1)) / columns;
			for (var i = 0; i < columns; i++)
			{
				var index = page * columns + i;
				if (index >= schemes) break;
				var box = new Rect(x + i * (cardWidth + between), y - cardHeight, cardWidth, cardHeight);
				Scheme(panel.Schemes[index], box);
				hits.Add(new PickerHit(box, box, PickerHitKind.Scheme, index));
			}
			y -= cardHeight + H * 0.015f;
			// Space for the scheme control rows is reserved here. DrawControls draws them from
			// this top.
			_schemeRowsTop = y;
			y -= rowH * panel.SchemeControlCount;
			y -= H * 0.025f;
		}

		var controls = panel.Controls.Count;
		if (controls > 0)
		{
			// The number of rows that fit between the heading and the floor. It is at least 1, so
			// the page count never divides by zero.
			var room = Math.Max(1, (int)((y - rowSize * 1.6f - floor) / rowH));
			var pages = (controls + room - 1) / room;
			var page = Math.Clamp(view.ControlPage, 0, pages - 1);
			Heading(panel.ControlsTitle, x, inner, y, rowSize, page, pages, PickerHitKind.ControlPage, hits);
			y -= rowSize * 1.6f;
			_rowsTop = y;
			// The index into Controls of the first row on this page.
			_rowsFirst = page * room;
			_rowsRoom = room;
			// The last page may hold fewer rows than room.
			y -= rowH * Math.Min(room, controls - _rowsFirst) + H * 0.020f;
		}

		// The scheme controls and the page of controls, drawn on their own canvas.
		if (panel.ControlCount > 0) DrawControls(panel, view, hits);
		else _rows.Clear();

		_body.Clear();
		if (!string.IsNullOrEmpty(warning))
			_body.Append("<color=#FF6B6B>").Append(RichText.Plain(warning)).Append("</color>\n\n");
		_body.Append(info.Body);
		// The body needs more than 4% of the height left, or it is skipped.
		if (_body.Length > 0 && y - floor > H * 0.04f)
			canvas.Paragraph(_body.ToString(), Rect.MinMaxRect(x, floor, x + inner, y),
				H * 0.027f, MenuLook.Body, true);
	}

	// The control rows on their own canvas, so they can be redrawn alone; with hits handed in, each row's area is added.
	internal void DrawControls(PickerPanel panel, PickerPanelView view, List<PickerHit> hits = null)
	{
		// Reads the positions the last DrawPanel stored. Drawn alone, it is only right for the
		// panel that DrawPanel laid out.
		var rows = _rows;
		var height = _rowHeight;
		var schemes = panel.SchemeControlCount;
		// Scheme rows plus this page's controls. Max(0, …) keeps it from going below the scheme
		// rows if _rowsFirst passes the count.
		var kept = schemes + Math.Max(0, Math.Min(_rowsRoom, panel.Controls.Count - _rowsFirst));
		rows.Begin();
		for (var i = 0; i < kept; i++)
		{
			// Indexes the combined sequence. With 2 scheme controls, room 5 and page 1, row 2 is
			// index 2 + 5 + 0 = 7, which is Controls[5].
			var index = i < schemes ? i : schemes + _rowsFirst + (i - schemes);
			var top = i < schemes ? _schemeRowsTop - i * height : _rowsTop - (i - schemes) * height;
			// Four units shorter than the step, leaving a gap between rows.
			var cell = new Rect(_rowsX, top - height, _rowsWidth, height - 4f);
			var plate = MenuControlLook.Row(rows, cell, panel.Control(index), index == view.Focus, index == view.Drag);
			hits?.Add(new PickerHit(cell, plate, PickerHitKind.Control, index));
		}
		rows.End();
	}

	// A small heading with a rule under it, and two arrows at its right when the items won't all
	// show: the right one goes forward, the left back.
	private void Heading(string title, float x, float inner, float y, float size, int page, int pages,
		PickerHitKind arrows, List<PickerHit> hits)
	{
		var canvas = _canvas;
		var end = x + inner;
		if (pages > 1)
		{
			var side = size * 1.5f;
			var forward = new Rect(end - side, y - side / 2f, side, side);
			// The back arrow sits four arrow widths left of the forward one, and the page count is
			// centred between them.
			var back = new Rect(forward.xMin - side * 4f, forward.yMin, side, side);
			Arrow(back, ArrowDirection.Left, page > 0);
			Arrow(forward, ArrowDirection.Right, page < pages - 1);
			canvas.Text(MenuLook.Number(page + 1) + "/" + MenuLook.Number(pages), (back.xMax + forward.xMin) / 2f,
				y, size * 0.85f, MenuLook.Dim, HudAlign.Centre, 0f, false, true);
			// The hit carries the page step, -1 back or +1 forward. An arrow at the end of the
			// range is drawn dim and gets no hit.
			if (page > 0) hits.Add(new PickerHit(back, back, arrows, -1));
			if (page < pages - 1) hits.Add(new PickerHit(forward, forward, arrows, 1));
			// The title's width then stops one size short of the back arrow.
			end = back.xMin - size;
		}
		canvas.Text(title, x, y, size, MenuLook.Dim, HudAlign.Left, end - x, false, false);
		canvas.Rect(new Rect(x, y - size * 0.85f, inner, 1.5f), MenuLook.LineDim, 0f);
	}

	private void Arrow(Rect box, ArrowDirection direction, bool on)
	{
		_canvas.Plate(box, box.height * 0.2f, on ? MenuLook.Raised : MenuLook.Ink);
		_canvas.Frame(box, box.height * 0.2f, on ? MenuLook.LineMid : MenuLook.LineFaint);
		_canvas.Picture(UIKitSprites.Arrow(direction), MenuCanvas.Inset(box, box.height * 0.28f),
			on ? MenuLook.Line : MenuLook.LineDim);
	}

	// One colour scheme tile: its colours as a strip on top (a short dash when it has none), its name below;
	// the chosen one is framed in amber with a tick at the strip's corner.
	private void Scheme(PickerScheme scheme, Rect r)
	{
		var canvas = _canvas;
		var size = r.height;
		var border = size * 0.1f;
		canvas.Plate(r, border, scheme.Chosen ? MenuLook.Raised : MenuLook.Panel);
		canvas.Frame(r, border, scheme.Chosen ? MenuLook.Amber : MenuLook.LineDim);
		var strip = Rect.MinMaxRect(r.xMin + size * 0.08f, r.yMin + size * 0.50f,
			r.xMax - size * 0.08f, r.yMax - size * 0.09f);
		// Draws at most 8 colours, each taking an equal share of the strip.
		var count = Math.Min(scheme.Colours.Count, 8);
		if (count > 0)
		{
			var width = strip.width / count;
			for (var i = 0; i < count; i++)
			{
				var c = scheme.Colours[i];
				canvas.Rect(new Rect(strip.xMin + i * width, strip.yMin, width, strip.height),
					new Color(c.r, c.g, c.b, 1f), 0f);
			}
		}
		else
			canvas.Rect(new Rect(strip.center.x - strip.width * 0.15f, strip.center.y - 1f, strip.width * 0.3f, 2f),
				MenuLook.LineDim, 0f);
		canvas.Frame(strip, 2f, MenuLook.LineFaint);
		if (scheme.Chosen)
		{
			var side = strip.height * 0.7f;
			var mark = new Rect(strip.xMax - side - 3f, strip.yMax - side - 3f, side, side);
			canvas.Plate(mark, side * 0.25f, MenuLook.Amber);
			canvas.Picture(UIKitSprites.Tick, MenuCanvas.Inset(mark, side * 0.15f), MenuLook.Ink);
		}
		canvas.Paragraph(scheme.Name, Rect.MinMaxRect(r.xMin + size * 0.08f, r.yMin + size * 0.05f,
			r.xMax - size * 0.08f, strip.yMin - size * 0.04f), size * 0.16f,
			scheme.Chosen ? MenuLook.Line : MenuLook.Text, false);
	}

	// L-brackets at a rect's corners.
	private static void Brackets(MenuCanvas c, Rect r)
	{
		var tint = MenuLook.Faded(MenuLook.Line, 0.8f);
		const float t = 2f, a = 16f;
		c.Rect(new Rect(r.xMin, r.yMax - t, a, t), tint, 0f);
		c.Rect(new Rect(r.xMin, r.yMax - a, t, a), tint, 0f);
		c.Rect(new Rect(r.xMax - a, r.yMax - t, a, t), tint, 0f);
		c.Rect(new Rect(r.xMax - t, r.yMax - a, t, a), tint, 0f);
		c.Rect(new Rect(r.xMin, r.yMin, a, t), tint, 0f);
		c.Rect(new Rect(r.xMin, r.yMin, t, a), tint, 0f);
		c.Rect(new Rect(r.xMax - a, r.yMin, a, t), tint, 0f);
		c.Rect(new Rect(r.xMax - t, r.yMin, t, a), tint, 0f);
	}

	// A gauge in its box: the label on top, the value with its unit (an infinity sign for an endless one),
	// and an amber fill along a track.
	private static void Readout(MenuCanvas c, in PickerReadout readout, Rect r)
	{
		var size = r.height;
		var pad = Math.Min(14f, r.width * 0.08f);
		c.Plate(r, 10f, MenuLook.Panel);
		c.Frame(r, 10f, MenuLook.LineDim);
		c.Text(readout.Label, r.xMin + pad, r.yMax - size * 0.20f, size * 0.15f,
			MenuLook.Dim, HudAlign.Left, r.width - 2f * pad, false, true);
		if (readout.Endless)
			c.Picture(UIKitSprites.Infinity,
				new Rect(r.xMin + pad, r.yMin + size * 0.30f, size * 0.56f, size * 0.28f), MenuLook.Line);
		else
			c.Quantity(readout.Value, readout.Unit, r.xMin + pad, r.yMin + size * 0.46f, size * 0.44f,
				MenuLook.Line, MenuLook.Dim, r.width - 2f * pad);
		var track = new Rect(r.xMin + pad, r.yMin + size * 0.12f, r.width - 2f * pad, 4f);
		c.Rect(track, MenuLook.LineFaint, 0f);
		// A fill of 0 draws nothing. An endless gauge has a fill of 1, so its track shows full.
		if (readout.Fill > 0f) c.Rect(new Rect(track.xMin, track.yMin, track.width * readout.Fill, track.height), MenuLook.Amber, 0f);
	}

	// Each stat as its label and a bar of filled and empty ticks, then a blank line.
	private static void Stats(StringBuilder text, IReadOnlyList<PickerStat> stats)
	{
		if (stats == null || stats.Count == 0) return;
		foreach (var stat in stats)
			text.Append(RichText.Plain(stat.Label)).Append("<pos=45%><mspace=0.55em><color=#F2A33A>")
				.Append('|', stat.Value).Append("</color><color=#FFFFFF40>")
				.Append('|', stat.Max - stat.Value).Append("</color></mspace>\n");
		text.Append('\n');
	}
}
