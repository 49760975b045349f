using System;
using UnityEngine;

namespace ForgeUI
{
    /// <summary>A readout placed on the screen: a value drawn as lines of text, a bar, pips or a
    /// clock.</summary>
    public sealed class HudPlaced : HudWidget
    {
        private HudPlacement _placement;
        private HudPlacedKind _kind;
        private UIText _text;
        private Color? _colour;
        private Color? _lowColour;
        /// <summary>
        /// Negative infinity, so no finite reading counts as below it until LowBelow is set.
        /// </summary>
        private float _lowBelow = float.NegativeInfinity;
        private float _textPx = 20f;

        // The model: a value at a moment. Set() replaces the observation; Rate drives the clock.
        private float _setAt;
        private double _value;
        private double _maximum;
        private double _rate;

        internal HudPlaced(HudPlacement placement) => _placement = placement;

        /// <summary>Where it is and how big it reads as you look.</summary>
        public HudPlacement Placement
        {
            get => _placement;
            // Every setter bumps _version; Tick compares it with _drawnVersion to decide whether
            // the readout needs redrawing.
            set { _placement = value; _version++; }
        }

        /// <summary>How the reading is drawn: lines of text, a bar, pips or a clock.</summary>
        public HudPlacedKind Kind
        {
            get => _kind;
            set { _kind = value; _version++; }
        }

        /// <summary>The template: <c>{value}</c> <c>{max}</c> <c>{percent}</c> <c>{time}</c>, across
        /// lines.</summary>
        public UIText? Text
        {
            get => _text;
            set { _text = value; _version++; }
        }

        /// <summary>Override the text colour outright.</summary>
        public Color? Colour
        {
            get => _colour;
            set { _colour = value; _version++; }
        }

        /// <summary>What a reading below <see cref="LowBelow"/> is coloured, if not <see cref="Colour"/>.</summary>
        public Color? LowColour
        {
            get => _lowColour;
            set { _lowColour = value; _version++; }
        }

        /// <summary><see cref="LowColour"/> applies under this value.</summary>
        public float LowBelow
        {
            get => _lowBelow;
            set { _lowBelow = value; _version++; }
        }

        /// <summary>Text height, in reference pixels.</summary>
        public float TextPx
        {
            get => _textPx;
            set { _textPx = value; _version++; }
        }

        /// <summary>Value change per second, applied from <see cref="Set(double, double, double)"/>. Zero
        /// holds the value still.</summary>
        public double Rate
        {
            get => _rate;
            set
            {
                // Fold the reading forward, so setting a rate does not restamp what it has reached.
                float now = ForgeCore.Frame.GameTime;
                // Evaluated before _rate changes, so the change carried up to now uses the rate
                // that was in force until now.
                _value = Current(now);
                _setAt = now;
                _rate = value;
                _version++;
            }
        }

        /// <summary>Sets the reading and its maximum, as taken <c>elapsed</c> seconds ago on the game
        /// clock.</summary>
        public void Set(double value, double max = 0, double elapsed = 0)
        {
            _value = value;
            _maximum = max;
            // Backdates the stamp: at game time 100 with elapsed 2.5, _setAt is 97.5, so a nonzero
            // Rate has already carried 2.5 s of change.
            _setAt = ForgeCore.Frame.GameTime - (float)elapsed;
            _version++;
        }

        /// <summary>
        /// With a zero rate Carried is skipped and the value reads exactly as set.
        /// </summary>
        private double Current(float now) => _rate != 0
            ? PlacedReading.Carried(_value, _maximum, _rate, now - _setAt)
            : _value;

        private HudCanvas? _canvas;
        /// <summary>
        /// These start at -1 and _version at 0, so the first Tick after Build always draws.
        /// </summary>
        private int _drawnVersion = -1;
        private int _drawnScreen = -1;
        private int _drawnLanguage = -1;
        private int _version;
        private PlacedReading _drawn;

        internal override void Build(HudElement hud)
        {
            hud.SetDrawn(0, 0);
            hud.Effects = false;

            UIKitColors.Refresh();
            _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
            // A rebuilt canvas is drawn on the next Tick even if nothing else changed.
            _drawnVersion = -1;
        }

        internal override void Tick(HudElement hud, float now, float dt)
        {
            if (_canvas == null) return;
            bool unchanged = _drawnVersion == _version && _drawnScreen == hud.ScreenVersion
                             && _drawnLanguage == UITexts.Version;
            // With no rate the reading cannot move on its own, so an unchanged readout skips even
            // computing it.
            if (unchanged && _rate == 0) return;

            double value = Current(now);
            PlacedReading reading = PlacedReading.Of(value, _maximum, _lowBelow);

            // Still moving, but nothing on screen changed: the pen stays up.
            if (unchanged && reading.Equals(_drawn)) return;

            _drawnVersion = _version;
            _drawnScreen = hud.ScreenVersion;
            _drawnLanguage = UITexts.Version;
            _drawn = reading;

            if (!_canvas.Begin()) return;
            Draw(hud, _canvas, reading, value);
            _canvas.End();
        }

        private void Draw(HudElement hud, HudCanvas canvas, in PlacedReading reading, double value)
        {
            HudBox box = _placement.Box(hud.HalfWidth, hud.HalfHeight);
            float unit = HudPlacement.Unit(hud.HalfHeight);
            float textPx = _textPx * unit;
            // A low reading never takes Colour: it takes LowColour, or the alert colour when that
            // is null.
            Color text = reading.Low ? _lowColour ?? UIKitColors.Alert : _colour ?? UIKitColors.Text;
            // The bar's track and unlit pips are the text colour faded by TrackAlpha.
            Color track = UIKitColors.Faded(text, TrackAlpha);
            string format = hud.Show(_text);
            string clock = HudClock.Text(value);

            switch (_kind)
            {
                case HudPlacedKind.Bar:
                {
                    // The text before and after the first placeholder flanks the bar; the track is
                    // faded and the fill is the reading's fraction of it.
                    Split(format, out string head, out string tail);
                    float left = box.Left;
                    float right = box.Right;
                    float midY = (box.Bottom + box.Top) / 2;

                    // The width returned by canvas.Text, plus a gap, is taken off the bar's span
                    // on that side.
                    if (head.Length > 0)
                        left += canvas.Text(Filled(head, reading, clock), left, midY, textPx, text,
                                            HudAlign.Left, false) + GapPx * unit;
                    if (tail.Length > 0)
                        right -= canvas.Text(Filled(tail, reading, clock), right, midY, textPx, text,
                                             HudAlign.Right, false) + GapPx * unit;

                    // When the flanking text takes the whole box, no bar is drawn.
                    if (right > left)
                    {
                        // The fill grows from the left: a span of 200 at Fill 0.25 fills 50,
                        // centred 25 in from the left.
                        float filled = (right - left) * reading.Fill;
                        canvas.Rect((left + right) / 2, midY, right - left, ThinPx * unit, track);
                        if (filled > 0)
                            canvas.Rect(left + filled / 2, midY, filled, ThinPx * unit, text);
                    }
                    break;
                }
                case HudPlacedKind.Segments:
                {
                    // One pip per unit of the maximum, the first <reading.Value> of them lit. The
                    // template's own lines keep their place above the row.
                    const float pipHeight = CellPx, pipGap = CellGapPx;
                    float pipY = box.Bottom + pipHeight * unit / 2;
                    // The cast truncates: a maximum of 4.7 gives 4 pips, 0 gives 1 and anything
                    // over 32 gives 32.
                    int count = (int)Math.Clamp(reading.Maximum, 1, MaxCells);
                    // A 300-wide box with 4 pips at unit 1 loses 3 gaps of 6, leaving pips 70.5
                    // wide.
                    float pipWidth = (box.Width - pipGap * unit * (count - 1)) / count;

                    for (int i = 0; i < count; i++)
                    {
                        float x = box.Left + (i + 0.5f) * pipWidth + i * pipGap * unit;
                        // A fractional value lights the partial pip too: 2.5 lights pips 0, 1 and
                        // 2.
                        canvas.Rect(x, pipY, pipWidth, pipHeight * unit, i < reading.Value ? text : track);
                    }
                    // The bottom is raised past the pip row and one gap, so the lines never
                    // overlap the pips.
                    Lines(canvas, Filled(format, reading, clock), box,
                          box.Bottom + (pipHeight + pipGap) * unit, box.Top, textPx, text);
                    break;
                }
                case HudPlacedKind.Time:
                {
                    // The text before the first placeholder sits small above the clock.
                    int tag = HudPlacedText.FirstPlaceholder(format);
                    // With no placeholder the whole template is the caption and the clock stands
                    // alone.
                    string prefix = tag < 0 ? format.Trim() : format[..tag].Trim();
                    string time = tag < 0 ? clock : Filled(format[tag..], reading, clock);
                    // Small text is 40% of the main size but never under 12 scaled reference
                    // pixels: at 20 px, 8 loses to 12.
                    float tiny = Math.Max(MinSmallPx * unit, textPx * SmallShare);

                    // The block's full height, so y starts at its upper edge: 20 px and 12 px give
                    // 23.6 + 14.16 = 37.76.
                    float measure = textPx * LineStep + (prefix.Length > 0 ? tiny * LineStep : 0);
                    float y = (box.Bottom + box.Top + measure) / 2;
                    if (prefix.Length > 0)
                    {
                        Line(canvas, prefix, box, y - tiny * LineStep / 2, tiny, text);
                        y -= tiny * LineStep;
                    }
                    Line(canvas, time, box, y - textPx * LineStep / 2, textPx, text);
                    break;
                }
                default:
                    Lines(canvas, Filled(format, reading, clock), box, box.Bottom, box.Top, textPx, text);
                    break;
            }
        }

        private static string Filled(string text, in PlacedReading reading, string clock)
            => HudPlacedText.Fill(text, reading.Value, reading.Maximum, reading.Percent, clock);

        // ---- text ---------------------------------------------------------

        private static void Split(string text, out string head, out string tail)
        {
            int tag = HudPlacedText.FirstPlaceholder(text);
            head = (tag < 0 ? text : text[..tag]).Trim();
            // The tail keeps the placeholder itself, so the first filled value sits to the right
            // of the bar.
            tail = tag < 0 ? "" : text[tag..].Trim();
        }

        /// <summary>Lines a step apart, centred between <paramref name="bottom"/> and
        /// <paramref name="top"/>. Each line is shrunk to the box's width rather than left to bleed
        /// past its rim.</summary>
        private void Lines(HudCanvas canvas, string text, HudBox box, float bottom, float top,
                           float px, Color colour)
        {
            // An empty template draws nothing, rather than one blank line.
            if (text.Length == 0) return;
            string[] lines = text.Split('\n');
            float step = px * LineStep;
            // The first line sits half the block above centre: three lines a step of 10 apart land
            // at +10, 0 and -10.
            float y = (bottom + top + (lines.Length - 1) * step) / 2;
            foreach (string line in lines)
            {
                Line(canvas, line, box, y, px, colour);
                y -= step;
            }
        }

        private void Line(HudCanvas canvas, string line, HudBox box, float y, float px, Color colour)
        {
            float measured = canvas.TextWidth(line, px);
            // A 400-wide line in a 300-wide box is drawn at 0.75 of its size; a box with no width
            // leaves the size alone.
            if (measured > box.Width && box.Width > 0) px *= box.Width / measured;

            // Held against the edge it sits against, so a longer line grows inward.
            float anchor = _placement.AnchorX;
            float x = box.Left + anchor * box.Width;
            // AnchorX at or below 0 aligns left, at or above 1 right, and anything between centres
            // on that fraction of the width.
            canvas.Text(line, x, y, px, colour, anchor <= 0 ? HudAlign.Left : anchor >= 1 ? HudAlign.Right : HudAlign.Centre);
        }

        private const float SmallShare = 0.4f;
        private const float MinSmallPx = 12f;
        private const float LineStep = 1.18f;
        private const float GapPx = 14f;
        private const float ThinPx = 3f;
        private const float CellPx = 5f;
        private const float CellGapPx = 6f;
        private const float TrackAlpha = 0.2f;
        private const int MaxCells = 32;
    }
}
