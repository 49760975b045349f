/*
 * Draws the current game subtitle from UIKit.Subtitles on each tick, either in a plain form over a
 * faded backing plate or, when Look is set, through TickLook in that look's fonts and plate. Both
 * paths share one wrap cache: _version and _width decide when the text is wrapped again into
 * _lines, and a new subtitle version restamps _shownAt to restart the fade-in. _wasVisible and
 * _endedAt catch the frame where visibility drops, so the line fades out over OutSeconds instead
 * of vanishing. Build must run first, since Tick does nothing until the canvas exists, and each
 * path that began the canvas ends it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI
{
    /// <summary>The game's subtitle line: fades in, holds and fades out over a backing plate.</summary>
    public sealed class HudSubtitles : HudWidget
    {
        /// <summary>
        /// The fade-in is timed from the moment the text changed, and the fade-out from the moment
        /// it stopped being visible.
        /// </summary>
        private const float InSeconds = 0.15f;
        private const float OutSeconds = 0.3f;

        internal override UIKitFont DefaultFont => UIKitFont.Tech;

        private readonly List<string> _lines = new List<string>();
        private HudCanvas? _canvas;
        /// <summary>
        /// -1 marks nothing wrapped yet, and Build resets it so that the next tick wraps again on
        /// the new canvas.
        /// </summary>
        private int _version = -1;
        private float _width = -1;
        /// <summary>
        /// Starting ten seconds back means that, before any subtitle, the fade-out has long
        /// finished, so alpha is 0, and any fade-in is already complete.
        /// </summary>
        private float _shownAt = -10;
        private float _endedAt = -10;
        private bool _wasVisible;
        private string _speaker = "";

        /// <summary>The speaker name (default orange).</summary>
        public Color SpeakerColour { get; set; } = UIKitColors.Orange;
        /// <summary>The subtitle line text.</summary>
        public Color TextColour { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.95f);
        /// <summary>The backing plate behind the text.</summary>
        public Color Backing { get; set; } = UIKitColors.Faded(UIKitColors.Plate, 0.42f);
        /// <summary>A vertical accent bar at the backing's left edge. Clear for none.</summary>
        public Color AccentBar { get; set; } = Color.clear;
        /// <summary>The line height, in reference pixels.</summary>
        public float TextPx { get; set; } = 20f;
        /// <summary>The speaker name's height, in reference pixels.</summary>
        public float SpeakerPx { get; set; } = 15f;
        /// <summary>How far above the screen's bottom the line sits, in reference pixels.</summary>
        public float Offset { get; set; } = 390f;
        /// <summary>How wide the line wraps, in reference pixels.</summary>
        public float MaxWidth { get; set; } = 900f;

        internal HudSubtitles()
        {
        }

        /// <summary>The backing's chamfered corners, in reference pixels. A rectangle when zero.</summary>
        public float Chamfer { get; set; }

        internal override void Build(HudElement hud)
        {
            _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
            _version = -1;
        }

        internal override void Tick(HudElement hud, float now, float dt)
        {
            // If Begin fails the whole tick is skipped, and End is not called.
            if (_canvas == null || !_canvas.Begin()) return;

            // A chosen look owns the line; otherwise this is the plain form.
            if (Look != null)
            {
                TickLook(hud, Look, now);
                return;
            }

            float unit = _canvas.Unit;
            GameSubtitles subtitles = UIKit.Subtitles;

            // Re-wrap when the text or the width changes.
            if (subtitles.Version != _version || _width != MaxWidth)
            {
                // Only a version change restamps _shownAt; a width change alone wraps the text
                // again without replaying the fade-in.
                if (subtitles.Version != _version) _shownAt = now;
                _version = subtitles.Version;
                _width = MaxWidth;
                _speaker = RichText.Plain(RichText.StripTags(subtitles.Speaker));
                TextWrap.Lines(RichText.StripTags(subtitles.Text), TextPx, MaxWidth, 4, _lines);
                for (int i = 0; i < _lines.Count; i++) _lines[i] = RichText.Plain(_lines[i]);
            }

            // Fades out once the subtitle is no longer shown.
            bool visible = subtitles.Visible;
            // Only the visible-to-hidden edge stamps _endedAt, so alpha falls linearly from 1 to 0
            // over OutSeconds: 0.15 s after hiding, 1 - 0.15/0.3 = 0.5.
            if (_wasVisible && !visible) _endedAt = now;
            _wasVisible = visible;
            float alpha = visible
                ? 1f
                : 1f - Ease.Clamp01((now - _endedAt) / OutSeconds);

            if (alpha > 0 && _lines.Count > 0)
            {
                // rising is 1 right after the text changes and 0 once InSeconds have passed, so
                // the line starts 8 units low and transparent and eases up into place as it fades
                // in.
                float rising = 1f - Ease.OutCubic(Ease.Clamp01((now - _shownAt) / InSeconds));
                float slide = 8f * unit * rising; // rises the last 8, as ease-out
                float faded = alpha * (1f - rising);

                float lineHeight = (TextPx + 6f) * unit;
                float speakerHeight = _speaker.Length > 0 ? (SpeakerPx + 6f) * unit : 0f;
                float textWidth = 0;
                foreach (string line in _lines) textWidth = Math.Max(textWidth, _canvas.TextWidth(line, TextPx));

                // The plate is centred on x = 0, so the 36 units of padding give 18 on each side
                // of the widest line.
                float blockWidth = textWidth + 36f * unit;
                float blockHeight = _lines.Count * lineHeight + speakerHeight;

                float top = -Offset * unit - slide;

                // top is the block's centre, since the plate and accent bar are both centred on
                // it; the plate is 14 units taller than the text. Two lines with TextPx 20 and no
                // speaker give 2 × 26 = 52, and a plate 66 units high.
                if (Backing.a > 0) _canvas.Plate(0f, top, blockWidth, blockHeight + 14f * unit, Chamfer * unit, UIKitColors.Faded(Backing, faded));

                if (AccentBar.a > 0)
                {
                    Color bar = UIKitColors.Faded(AccentBar, faded);
                    _canvas.Rect(-blockWidth / 2f + unit, top, 2f * unit, blockHeight + 6f * unit, bar);
                }

                // Rows start at the block's upper edge; each steps down half its height before
                // drawing and half after, so the text sits at the centre of its row.
                float y = top + blockHeight / 2f;
                if (_speaker.Length > 0)
                {
                    y -= speakerHeight / 2f;
                    _canvas.Text(_speaker, 0f, y, SpeakerPx, UIKitColors.Faded(SpeakerColour, faded), HudAlign.Centre, true);
                    y -= speakerHeight / 2f;
                }

                for (int i = 0; i < _lines.Count; i++)
                {
                    y -= lineHeight / 2f;
                    _canvas.Text(_lines[i], 0f, y, TextPx, UIKitColors.Faded(TextColour, faded), HudAlign.Centre, false);
                    y -= lineHeight / 2f;
                }
            }

            _canvas.End();
        }

        /// <summary>The look the line is drawn in, or null for the plain backing above.</summary>
        public HudLook? Look { get; set; }

        /// <summary>
        /// A speaker whose lower-cased name matches an entry here is tinted with the player colour
        /// at that index.
        /// </summary>
        private static readonly string[] Prisoners = { "woods", "dauda", "hackett", "bishop" };

        private int _speakerSlot = -1;
        private string _speakerFrom = "";

        private void TickLook(HudElement hud, HudLook source, float now)
        {
            HudCanvas c = _canvas!;
            if (!GameHudSettings.Show(HudPart.Subtitles)) { c.End(); return; }
            HudLook look = source.Scaled(GameHudSettings.Scale(HudPart.Subtitles));
            HudLookDraw.Begin(c, look);
            float unit = HudLookDraw.Stage(c, look);

            GameSubtitles subtitles = UIKit.Subtitles;
            float em = look.Em * look.Scale;
            float small = look.Meta * look.Scale;
            float width = 680f * look.Scale;

            if (subtitles.Version != _version || _width != width)
            {
                if (subtitles.Version != _version) _shownAt = now;
                _version = subtitles.Version;
                _width = width;
                _speaker = RichText.Plain(RichText.StripTags(subtitles.Speaker)).Trim();
                float u = c.Unit;
                TextWrap.Lines(RichText.Plain(RichText.StripTags(subtitles.Text)),
                               t => c.TextWidth(t, em) / u, width - 40f * look.Scale, 4, _lines);
            }
            // The reference check works because _speaker is only reassigned on a wrap, so the
            // lookup runs once per new speaker string and not on every tick.
            if (!ReferenceEquals(_speakerFrom, _speaker))
            {
                _speakerFrom = _speaker;
                // IndexOf gives -1 for an unlisted name, which falls back to the look's accent.
                _speakerSlot = Array.IndexOf(Prisoners, _speaker.ToLowerInvariant());
            }

            bool visible = subtitles.Visible;
            if (_wasVisible && !visible) _endedAt = now;
            _wasVisible = visible;
            float alpha = visible ? 1f : 1f - Ease.Clamp01((now - _endedAt) / OutSeconds);
            if (alpha <= 0 || _lines.Count == 0) { c.End(); return; }
            // The canvas alpha multiplies the fade-out by a linear fade-in; it is put back to 1
            // before End so later drawing is not dimmed.
            c.Alpha = alpha * Ease.Clamp01((now - _shownAt) / InSeconds);

            // The speaker is tinted by the player slot the name belongs to, else the look's accent.
            bool bare = look.Panel == HudPanelStyle.Bare;
            Color tag = _speakerSlot >= 0 ? UIKit.PlayerColour(_speakerSlot) : look.Accent;

            float line = em * c.Unit * 1.3f;
            // The block is laid out upward from this bottom edge, so extra lines push it higher on
            // the screen.
            float bottom = HudLookDraw.Screen(hud).Item4 + look.SubtitlesBottom * unit;
            float speakerSize = bare ? small : em;

            // The name is measured in the face it is drawn in.
            HudLookDraw.Font(c, look, bare ? look.Label : look.Face);
            // The name is measured in the face and size it is drawn in, plus an 8-unit gap, and
            // that width counts toward the first row only.
            float nameWidth = _speaker.Length > 0 ? c.TextWidth(_speaker, speakerSize, !bare) + 8f * unit : 0;
            HudLookDraw.Font(c, look, look.Face);

            float wide = 0;
            for (int i = 0; i < _lines.Count; i++) wide = Math.Max(wide, c.TextWidth(_lines[i], em) + (i == 0 ? nameWidth : 0));
            float height = _lines.Count * line + (bare ? 0f : 12f * unit);
            // The text inset from the plate's left edge is 0 when bare, 18 units when a stripe is
            // drawn, and 10 otherwise.
            float inset = (bare ? 0f : look.Stripe > 0 ? 18f : 10f) * unit;
            float plateWidth = wide + inset + (bare ? 0f : 20f * unit);
            if (!bare)
            {
                c.Plate(0, bottom + height / 2, plateWidth, height, 0,
                        look.Stripe > 0 ? look.Plate : look.PlateLight);
                if (look.Stripe > 0)
                    c.Rect(-plateWidth / 2 + look.Stripe * unit / 2, bottom + height / 2, look.Stripe * unit, height, tag);
            }

            // The first row's centre lies half a line below the plate's top, less 6 units of
            // padding when a plate is drawn.
            float y = bottom + height - (bare ? 0f : 6f * unit) - line / 2;
            for (int i = 0; i < _lines.Count; i++)
            {
                float rowWidth = c.TextWidth(_lines[i], em) + (i == 0 ? nameWidth : 0);
                // Each row is centred within the widest row: with wide 300 and a row of 200, x
                // starts 50 units past the inset, and the name and text run left-aligned from
                // there.
                float x = -plateWidth / 2 + inset + (wide - rowWidth) / 2;   // the block centred, each line ragged
                if (i == 0 && _speaker.Length > 0)
                {
                    HudLookDraw.Font(c, look, bare ? look.Label : look.Face);
                    c.Text(_speaker, x, y, speakerSize, UIKitColors.Readable(tag, 0.35f), HudAlign.Left, !bare);
                    HudLookDraw.Font(c, look, look.Face);
                    x += nameWidth;
                }
                c.Text(_lines[i], x, y, em, look.Text, HudAlign.Left, false);
                y -= line;
            }
            // Alpha is restored here because the canvas is shared, and the next tick sets its own
            // value.
            c.Alpha = 1f;
            c.End();
        }
    }
}
