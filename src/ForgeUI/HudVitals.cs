using System;
using System.Numerics;
using UnityEngine;

namespace ForgeUI;

// The local player's status bar shows the name, health, heart rate and infection.
// Its look is taken from a HudLook. It is drawn either as a row across the bottom
// centre of the screen or as a block at the bottom left.
public sealed class HudVitals : HudWidget
{
	/// <summary>The look, and the colours a look does not bring itself - normally
	/// <see cref="HudLook.FromColours"/> over this player's section.</summary>
	public HudLook Look { get; set; }

	private HudCanvas _canvas;
	// The corner shade, drawn on its own canvas beneath the bar.
	private HudCanvas _shade;
	private float _nextName;
	private readonly LookSprite _pulseIcon = new("heartbeat");
	private readonly LookSprite _cureIcon = new("icon_disinfectionpack");
	private string _name = "";
	private string _upper = "";
	private string _from = "";

	internal HudVitals(HudLook look) => Look = look;

	internal override void Build(HudElement hud)
	{
		_canvas = new HudCanvas(hud, -100, -50, -5, -20);
		_shade = new HudCanvas(hud, -100, -50, -5, -20, -8000);
	}

	internal override void Tick(HudElement hud, float now, float dt)
	{
		// The shade is drawn first, so the corners sit under everything.
		HudCanvas cv = _canvas;
		if (cv is null || !cv.Begin()) return;
		// The shade is drawn before the player check, so it still shows when there is no local
		// player or the status bar is hidden.
		DrawShade(hud, Look);

		GameVitals vitals = UIKit.Vitals;
		Player.PlayerAgent p = ForgeCore.Players.Local;
		// WasCollected catches a managed wrapper whose native object has already been collected.
		if (p == null || p.WasCollected || !GameHudSettings.Show(HudPart.Statusbar))
		{
			cv.End();
			return;
		}

		// The player's own scale for the status bar applies on top of the look.
		HudLook look = Look.Scaled(GameHudSettings.Scale(HudPart.Statusbar));
		HudLookDraw.Begin(cv, look);
		// The stage scale every measure below is multiplied by.
		float s = HudLookDraw.Stage(cv, look);

		// The name is read at most once a second; _nextName starts at zero, so the first frame
		// reads it.
		if (now >= _nextName)
		{
			_nextName = now + 1f;
			_name = p.PlayerName ?? "";
		}

		// Upper compares by reference, so it upcases only when _name is a new string, which is at
		// most once a second.
		string name = look.UpperNames ? Upper(_name) : _name; // the cached pair, not a fresh ToUpper per frame
		Color slot = UIKit.PlayerColour(p.PlayerSlotIndex);
		// A downed or dead player shows zero health, whatever Health holds.
		float health = vitals.Downed || !vitals.Alive ? 0f : vitals.Health;
		int pct = (int)MathF.Round(health * 100f);
		// The threshold is on the raw value: 0.346 displays as 35 yet is still drawn as low.
		bool low = health < 0.35f;
		Color healthColour = low ? look.Danger : look.Text;
		// Low health takes precedence over low stamina.
		Color staminaColour = low ? look.Danger : vitals.LowStamina ? look.Warn : look.Text;

		float textSize = look.Body * look.Scale;
		float figureSize = (look.Bar == HudBarStyle.Hatched ? look.Em : look.Big) * look.Scale;
		// Only the figure is clamped to 0-100; the stripe is handed the raw Infection.
		int infection = (int)MathF.Round(Ease.Clamp01(vitals.Infection) * 100f);
		int bpm = vitals.HeartRate;
		// Above half heart level, the rate's alpha dips to 0.45 at a full pulse; below it, the
		// rate stays fully opaque.
		float beat = vitals.HeartLevel >= 0.5f ? 1f - 0.55f * vitals.HeartPulse : 1f;
		Sprite pulse = _pulseIcon.Get(look);
		Sprite cureIcon = _cureIcon.Get(look);
		(float left, float right, float top, float bottom) screen = HudLookDraw.Screen(hud);

		if (look.VitalsAt == HudVitalsPlace.BottomCentre)
		{
			// A flat row across the bottom centre of the screen.
			float w = look.VitalsWidth * s;
			float left = -w / 2f;
			float bottomY = screen.bottom + 48f * s;
			// The row's content height is the figures' line.
			float bandPad = 8f;
			float rowHeight = figureSize;
			float rowY = bottomY + (bandPad + 5f) * s + rowHeight / 2f;

			HudLookDraw.Font(cv, look, look.Label);
			float x = left + cv.Text(name, left, rowY, textSize, look.Text, HudAlign.Left) + 6f * s;
			HudLookDraw.Font(cv, look, look.Face);
			x += cv.Text(look.Figure(pct), x, rowY, figureSize, healthColour, HudAlign.Left, look.BoldFigures) + 10f * s;
			Rate(cv, look, x, rowY, textSize, s, pulse, bpm, beat, false);
			Cure(cv, look, left + w, rowY, textSize, s, cureIcon, infection);

			// The health bar under the row, and the infection stripe under it.
			float barY = bottomY + 6.5f * s;
			HudLookDraw.Bar(cv, look, left, barY, w, 3f * s, health, staminaColour, false, 20, s);
			HudTeammates.Infection(cv, look, left, barY - 4f * s, w, 2f * s, vitals.Infection, s);
			cv.End();
			return;
		}

		// The block at the bottom left, every measure scaled. Its bottom edge sits 48
		// above the stage's bottom edge.
		float width = look.VitalsWidth * s;
		float x0 = screen.left + 80f * s;
		float bottomEdge = screen.bottom + 48f * s;
		float inset = (look.Stripe > 0f ? 13f : 10f) * s; // the text clears the slot strip when there is one
		bool segmented = look.Bar == HudBarStyle.Hatched;
		float pad = 10f * s;
		float nameHeight = 22f * s;
		float figureH = figureSize;
		// Example at s = 1 with a hatched bar: 6 + 22 + 2 + figureH + 8, which is figureH + 38.
		float height = 6f * s + nameHeight + 2f * s + figureH + (segmented ? 8f : 7f) * s;
		float top = bottomEdge + height;

		if (look.Panel == HudPanel.Filled)
			cv.Plate(x0 + width / 2f, bottomEdge + height / 2f, width, height, 0f, look.Plate);
		if (look.Stripe > 0) cv.Rect(x0 + look.Stripe * s / 2f, bottomEdge + height / 2f, look.Stripe * s, height, slot);
		// A rule along the block's open edge.
		if (look.EdgeRule > 0)
			cv.Rect(x0 - look.EdgeRule * s, bottomEdge + height / 2f, cv.Unit,
				height, HudLookDraw.Faded(look.Text, 0.3f));
		// The name's line centre, and the figures' below it.
		float nameY = top - 6f * s - nameHeight / 2f;
		float figureY = nameY - nameHeight / 2f - 2f * s - figureH / 2f;

		// The name takes what the rate leaves.
		HudLookDraw.Font(cv, look, look.Name);
		cv.Text(cv.FitText(name, textSize, look.BoldText,
				width - inset - pad - 70f * s),
			x0 + inset, nameY, textSize,
			look.NamesInColour ? UIKitColors.Readable(slot, 0.35f) : look.Text, HudAlign.Left,
			look.BoldText);

		HudLookDraw.Font(cv, look, look.Face);
		Rate(cv, look, x0 + width - pad, nameY, textSize, s, pulse, bpm, beat, true);

		// The figure then the bar, the bar leaving room for the cure on the right.
		float rowLeft = x0 + inset;
		float trail = x0 + width - pad;
		cv.Text(look.Figure(pct), rowLeft, figureY, figureSize, healthColour, HudAlign.Left, look.BoldFigures);
		// The bar starts after the width of "100", so it stays put as the figure gains or loses
		// digits.
		float barLeft = rowLeft + cv.TextWidth(look.Figure(100), figureH, look.BoldFigures)
			+ 8f * s;
		// The widest infection text, the 22 for its icon and an 8 gap are held back so the bar
		// never runs under the cure.
		float barEnd = trail - cv.TextWidth(look.Percent(100), textSize, look.BoldFigures)
			- 22f * s - 8f * s;
		// The bar stays at least 10 × s wide, even when the block is too narrow.
		float barWidth = Math.Max(10f * s, barEnd - barLeft);

		float barHeight = (segmented ? 6f : 6f) * s;
		float infectionHeight = 3f * s;
		// The bar and the infection strip below it are centred together on the figures' line.
		float y = figureY + (barHeight + 2f * s + infectionHeight) / 2f - barHeight / 2f;

		if (segmented)
		{
			// The hatched bar is boxed by two upright lines, the steps clear of both.
			Color line = low ? look.Danger : look.Text;
			float lineHeight = barHeight + 2f * s + infectionHeight + 4f * s;
			cv.Rect(barLeft - 1f * s, figureY, 2f * s, lineHeight, line);
			cv.Rect(barLeft + barWidth + 1f * s, figureY, 2f * s, lineHeight, line);
			// The steps are inset 6 × s inside each upright line.
			barLeft += 6f * s;
			barWidth -= 12f * s;
		}

		HudLookDraw.Bar(cv, look, barLeft, y, barWidth, barHeight, health, staminaColour, false, 10, s);
		HudTeammates.Infection(cv, look, barLeft, y - barHeight / 2f - 2f * s - infectionHeight / 2f,
			barWidth, infectionHeight, vitals.Infection, s);

		// The infection figure and its icon at the right edge.
		Cure(cv, look, trail, figureY, textSize, s, cureIcon, infection);
		cv.End();
	}

	/// <summary>The corner shade, drawn before the vitals themselves so the corners sit
	/// under everything rather than over it.</summary>
	private void DrawShade(HudElement hud, HudLook look)
	{
		HudCanvas cv = _shade;
		if (cv is null || !cv.Begin()) return;

		// A soft dark wash centred on each corner, and one more at the middle of an edge.
		if (look.CornerShade)
		{
			float s = HudLookDraw.Stage(cv, look);
			(float left, float right, float top, float bottom) = HudLookDraw.Screen(hud);
			Color tint = new(0f, 0f, 0f, 0.5f);
			cv.Sprite(UIKitSprites.Shade, left, top, 1120f * s, 660f * s, tint, 0f);
			cv.Sprite(UIKitSprites.Shade, right, top, 960f * s, 1040f * s, tint, 0f);
			cv.Sprite(UIKitSprites.Shade, left, bottom, 1040f * s, 440f * s, tint, 0f);
			cv.Sprite(UIKitSprites.Shade, right, bottom, 1120f * s, 400f * s, tint, 0f);
			cv.Sprite(UIKitSprites.Shade, 0f, bottom, 520f * s, 240f * s, new Color(0f, 0f, 0f, 0.45f), 0f);
		}

		cv.End();
	}

	private static void Rate(HudCanvas c, HudLook look, float x, float y, float px, float s,
		Sprite pulse, int rate, float beat, bool rightAligned)
	{
		// beat is an alpha factor, so the icon pulses along with the text.
		Color colour = HudLookDraw.Faded(look.Text, beat); // the beat dims the rate
		string text = look.Figure(rate);
		if (rightAligned)
		{
			float width = c.Text(text, x, y, px, colour, HudAlign.Right, look.BoldFigures);
			if (pulse != null) c.Icon(pulse, x - width - 11f * s, y, 18f * s, 18f * s, colour);
		}
		else
		{
			if (pulse != null) c.Icon(pulse, x + 8f * s, y, 18f * s, 18f * s, colour);
			c.Text(text, x + (pulse != null ? 20f * s : 0f), y, px, colour, HudAlign.Left, look.BoldFigures);
		}
	}

	private static void Cure(HudCanvas c, HudLook look, float right, float y, float px, float s,
		Sprite icon, int infection)
	{
		float width = c.Text(look.Percent(infection), right, y, px,
			look.Infection, HudAlign.Right, look.BoldFigures);
		// Without an icon, the figure is shown alone.
		if (icon == null) return;
		c.Icon(icon, right - width - 11f * s, y, 18f * s, 18f * s, look.Infection);
	}

	// The name is upcased once per change rather than per frame.
	private string Upper(string name)
	{
		// A reference check, not a string comparison: an equal string in a new instance is upcased
		// again.
		if (!ReferenceEquals(name, _from)) { _from = name; _upper = name.ToUpperInvariant(); }
		return _upper;
	}
}
