using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The prompt stack: interaction lines, hold progress bars and text, pickup messages and the alarm warning, from
/// game feeds. Grown downwards from a point below the focus by default; steered onto the game's own world-space
/// prompts with <see cref="AtGamePrompt"/> and <see cref="AtGameMessage"/>.
/// </summary>
public sealed class HudInteraction : HudWidget
{
    private HudCanvas _canvas;

    /// <summary>The look the prompt stack is drawn with, or null for the default drawing.</summary>
    public HudLook Look { get; set; }

    internal override UIKitFont DefaultFont => UIKitFont.Tech;

    /// <summary>The headline text colour.</summary>
    public Color TextColour { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.92f);

    /// <summary>The key-box text colour.</summary>
    public Color KeyColour { get; set; } = UIKitColors.Bright;

    /// <summary>The progress bar colour.</summary>
    public Color RingColour { get; set; } = UIKitColors.Orange;

    /// <summary>The disabled/greyed line colour and the warning message colour.</summary>
    public Color DisabledColour { get; set; } = UIKitColors.Amber;

    /// <summary>The colour for a scan message.</summary>
    public Color ScanColour { get; set; } = UIKitColors.Cockpit;

    /// <summary>The colour for an alarm message.</summary>
    public Color AlarmColour { get; set; } = UIKitColors.Red;

    /// <summary>The colour for game-rich-text highlights.</summary>
    public Color HighlightColour { get; set; } = UIKitColors.Orange;

    /// <summary>The headline and pickup text size in pixels.</summary>
    public float TextPx { get; set; } = 19f;

    /// <summary>The distance from the target point, in canvas units.</summary>
    public float Offset { get; set; } = 128f;

    /// <summary>Whether pickup messages are shown.</summary>
    public bool ShowPickups { get; set; } = true;

    private string _lookMessage = "";

    internal HudInteraction()
    {
    }

    /// <summary>Sit above the interaction focus: the stack is measured so its last line ends the offset above it.</summary>
    public bool Above { get; set; }

    /// <summary>Steer onto the world position of the game's interact prompt, falling back to <see cref="Above"/>
    /// until it appears.</summary>
    public bool AtGamePrompt { get; set; }

    /// <summary>Steer the message onto the world position of the game's interaction message prompt, so an alarm
    /// banner sits where the game is pointing; until it appears the message follows the rest of the stack.</summary>
    public bool AtGameMessage { get; set; }

    /// <summary>Draw the interact key in a framed box.</summary>
    public bool KeyBox { get; set; }

    /// <summary>How the hold progress driven by <see cref="GameInteraction.Progress"/> is drawn.</summary>
    public InteractionProgress ProgressStyle { get; set; }

    /// <summary>An icon shown at the head of the interaction line.</summary>
    public Sprite LeadIcon { get; set; }

    private int _lookVersion = -1;

    /// <summary>Draws the prompt stack with the given look.</summary>
    private void TickLook(HudLook look)
    {
        var c = _canvas;
        HudLookDraw.Begin(c, look, look.Prose);
        var s = HudLookDraw.Stage(c, look);
        var bare = look.Panel == HudPanelStyle.Bare;
        // A Mono wears no box behind its line, and a Hatched bar is an outline of glowing strokes rather than a plate,
        // so a box painted through the far rows draws a dark rectangle that reads as a rendering error, not as the look.
        var hatched = look.Bar == HudBarStyle.Hatched;
        float em = look.Em * look.Scale;
        float body = look.Body * look.Scale;
        // The prompt rows wear the look's own rounded face, and the pickup column below them keeps the body one, the
        // headline reading as the panel's display line and a kill's caption as the quieter aside below it.
        float display = (bare || hatched) ? body : em;
        float y = -50f * s;
        var game = UIKit.Interaction;
        // The game text is stripped and cached once per game version, not every frame. A key such
        // as "[E]" is trimmed to "E".
        if (game.Version != _lookVersion)
        {
            _lookVersion = game.Version;
            _text = RichText.Plain(RichText.StripTags(game.Text)).Trim();
            _key = RichText.Plain(RichText.StripTags(game.Key)).Trim('[', ']', ' ');
            _lookMessage = game.MessageVisible ? game.Message.Trim() : "";
            _extra = RichText.Plain(RichText.StripTags(game.AdditionalText)).Trim();
        }

        var warning = game.MessageStyle == InteractionStyle.Warning;
        // Only Scan and ScanAlarm messages take the prompt row, and only with text or a running
        // progress (>= 0). Warnings and other styles fall through to the block further down.
        var message = game.MessageVisible
                   && ((game.MessageStyle is InteractionStyle.Scan or InteractionStyle.ScanAlarm)
                       && (_lookMessage.Length > 0 || game.MessageProgress >= 0f));

        if (message)
        {
            var accent = game.MessageStyle == InteractionStyle.ScanAlarm ? look.Danger : look.Scan;
            Line(c, look, "", _lookMessage, accent, y, display, s, bare);
            Hold(c, look, y - ((bare ? 18f : 22f) * s), game.MessageProgress, accent, look.ScanTrack, s, bare, hatched);
            y -= 44f * s;
        }
        else if (game.Visible && (_text.Length > 0 || _key.Length > 0))
        {
            Line(c, look, _key, _text, game.Usable ? look.Text : look.Warn, y, display, s, bare);
            if (game.Progress >= 0f)
                Hold(c, look, y - ((bare ? 18f : 22f) * s), game.Progress, (bare || hatched) ? look.Text : look.Accent, look.Line, s, bare, hatched);

            y -= 40f * s;
            if (_extra.Length > 0)
            {
                c.Text(_extra, 0f, y, look.Meta * look.Scale, look.Dim, HudAlign.Centre, false);
                y -= 22f * s;
            }
        }

        // A non-scan message with text draws after the prompt. A warning becomes a banner at a
        // fixed 236*s, independent of the running y; any other style is plain text at the running
        // y.
        if (game.MessageVisible && !message && _lookMessage.Length > 0)
        {
            if (warning) Warning(c, look, _lookMessage, 236f * s, s, bare, hatched);
            else c.Text(_lookMessage, 0f, y, body, look.Text, HudAlign.Centre, false);
        }

        c.End();
    }

    /// <summary>
    /// Draws a key cap then its headline as one centred row, with a plate behind it unless bare.
    /// </summary>
    private static void Line(HudCanvas c, HudLook look, string key, string text, Color colour, float y, float px, float s, bool bare)
    {
        // The key glyph scales with the look's key size, the default being the size it was drawn at before a look rode it.
        float key_size = (look.Keys == default(HudKeyStyle) ? 26f : look.Keys == HudKeyStyle.Rounded ? 24f : 20f) * s;
        float key_w = key.Length > 0 ? HudLookDraw.Key(c, look, key, 0f, 0f, key_size, s, true, true) : 0f;

        // The headline carries the look's own tracking when it sits on the bare body.
        c.Tracking = bare ? look.NameTracking : 0f;
        float text_w = text.Length > 0 ? c.TextWidth(text, px, look.BoldText) : 0f;

        const float gap = 10f;
        // The gap appears only when both a key and text are present. A 30-wide key and 100-wide
        // text at s = 1 total 140.
        float gap_w = key_w > 0f && text_w > 0f ? gap * s : 0f;
        float total = key_w + gap_w + text_w;

        // A Mono's prompt rides the bare body with no plate at all, and the Hatched bar's plate is its own outline, a
        // depth wash behind the far rows drawing the dark rectangle that reads as a rendering error, not as the look.
        float bevel = (look.Bar == HudBarStyle.Hatched ? 14f : 26f) * s;

        if (!bare && total > 0f)
        {
            // The plate is the content plus a bevel at each side, 140 + 2 * 26 = 192 wide for the
            // default bar. Its height is the taller of the key and 1.25 lines of text, plus 10*s.
            c.Plate(0f, y, total + (2f * bevel),
                System.Math.Max(key_size, px * c.Unit * 1.25f) + (10f * s),
                0f, look.Plate);
        }

        float x = -total / 2f;
        if (key_w > 0f)
        {
            HudLookDraw.LightKey(c, look, key, x + (key_w / 2f), y, key_size, s, look.Body * look.Scale);
            x += key_w + gap_w;
        }

        if (text_w > 0f)
            c.Text(text, x, y, px, colour, HudAlign.Left, look.BoldText);

        // Tracking is canvas state, so it is reset here or every later text would inherit the
        // headline's.
        c.Tracking = 0f;
    }

    private static void Hold(HudCanvas c, HudLook look, float y, float value, Color colour, Color track, float s, bool bare, bool hatched)
    {
        // A negative value means no hold is in progress, so nothing is drawn, not even the track.
        if (value < 0f) return;

        // The hold bar leans only for the default bar style.
        float wide = (bare ? 150f : hatched ? 180f : 200f) * s;
        float dash = (bare ? 1f : hatched ? 3f : 4f) * s;
        value = Ease.Clamp01(value);
        float lean = look.Bar == default(HudBarStyle) ? dash * 0.36f : 0f;
        c.Skew(0f, y, wide, dash, -lean, track);
        // The fill is centred at -wide/2 + wide*value/2 so its left edge stays on the track's.
        // With wide 200 and value 0.5 it is centred at -50, 100 wide, spanning -100 to 0. Its lean
        // shrinks with its length.
        if (value > 0f) c.Skew(-wide / 2f + (wide * value / 2f), y, wide * value, dash, -lean * value, colour);
    }

    /// <summary>
    /// Draws a warning banner centred at y; it changes font and tracking and restores both.
    /// </summary>
    private static void Warning(HudCanvas c, HudLook look, string text, float y, float s, bool bare, bool hatched)
    {
        float em = look.Em * look.Scale;
        // The hatched banner takes the warning yellow, the others the danger red.
        var ink = hatched ? look.Warn : look.Danger;

        if (bare) c.Font = look.Label;
        c.Tracking = look.AlarmTracking;
        float line = c.TextWidth(text, em, true);
        float edge = (hatched ? 52f : bare ? 18f : 24f) * s;
        float strip = (em * c.Unit * 1.3f) + (8f * s);
        float w = line + (2f * edge);

        // The Mono has no panel to sit on, so the banner underlines itself with the alarm red, a bar above and below,
        // where the other panels bevel a card and edge it in a glowing strip.
        if (bare)
        {
            c.Rect(0f, y + (strip / 2f), w, c.Unit, look.Danger);
            c.Rect(0f, y - (strip / 2f), w, c.Unit, look.Danger);
        }
        else
        {
            c.Plate(0f, y, w, strip, 0f, hatched ? new Color(0.07843137f, 0.08627451f, 0.09411765f, 1f) : look.Plate);
            if (hatched)
            {
                // Flank it with striped tabs, one at each end, their spacing set by the text between them.
                float flank = 34f * s;
                // This loop runs twice, once with side -1 and once with side 1, one tab per end.
                for (float side = -1f; side <= 1f; side += 2f)
                {
                    // The tab's centre is inset by half its width, so it sits inside the banner's
                    // end.
                    float fx = side * ((w / 2f) - (flank / 2f));
                    c.Plate(fx, y, flank, strip, 0f, new Color(0.07843137f, 0.07843137f, 0.07843137f, 1f));
                    // Four slanted stripes, 10*s apart, starting 4.5*s inside the tab.
                    for (int t = 0; t < 4; t++)
                        c.Skew(fx - (flank / 2f) + (4.5f * s) + (t * 10f * s), y, 7f * s, strip, -strip, look.Warn);
                }
            }
            else
            {
                // Danger bars 5*s wide, set just inside each end of the card.
                c.Rect((-w / 2) + (2.5f * s), y, 5f * s, strip, look.Danger);
                c.Rect((w / 2) - (2.5f * s), y, 5f * s, strip, look.Danger);
            }
        }

        c.Text(text, 0f, y, em, ink, HudAlign.Centre, true);
        c.Tracking = 0f;
        // The font goes back to the look's prose font that Begin set, so the bare banner's label
        // font does not leak into later text.
        c.Font = look.Prose;
    }

    private int _version = -1;
    private string _text = "";
    private string _key = "";
    private string _message = "";
    private string _extra = "";
    private Color _highlight;
    private Color _warning;
    private float _gameHeight;
    private float _messageHeight;
    private long _gameKey;
    private long _messageKey;
    private float _messageStart = float.NaN;

    // The canvas rides over the game's own prompt layers in the UI camera's stack, behind the cockpit widgets.
    internal override void Build(HudElement hud)
    {
        _canvas = new HudCanvas(hud, rectOrder: -100, lineOrder: -50, cellOrder: -5, spriteOrder: -20);
        // This forces the text to be re-read and re-toned on the first tick after a rebuild.
        _version = -1;
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas == null || !_canvas.Begin()) return;
        // A look takes over drawing entirely, and the default stack below is skipped.
        if (Look is { } look) { TickLook(look); return; }

        float u = _canvas.Unit;
        var game = UIKit.Interaction;
        var tint = HighlightColour;
        var warning = AlarmColour;
        // The highlight and alarm colours are baked into the toned rich text as hex, so a colour
        // change must re-tone the text just as a new game version does.
        if (game.Version != _version || tint != _highlight || warning != _warning)
        {
            _version = game.Version;
            _highlight = tint;
            _warning = warning;
            string highlight = ColorUtility.ToHtmlStringRGB(tint);
            string alarm = ColorUtility.ToHtmlStringRGB(warning);
            _text = RichText.Toned(game.Text, highlight, alarm);
            _key = RichText.Plain(RichText.StripTags(game.Key)).Trim('[', ']', ' ');
            _message = game.MessageVisible ? RichText.Toned(game.Message.Trim(), highlight, alarm) : "";
            _extra = RichText.Toned(game.AdditionalText, highlight, alarm);
        }

        // The prompt stands a fixed distance from its focus point, the offset in canvas units, and grows downwards
        // from there.
        float y = -Offset * u;
        // A captured game prompt wins over Above. When none has ever been captured, GameHeight
        // returns false and the stack falls back to Above or to the plain offset below the focus.
        if (AtGamePrompt && GameHeight(hud, false, out float gy))
        {
            // Steer the whole prompt onto the game's own interact prompt.
            y = gy;
        }
        else if (Above)
        {
            // Measure the stack first so its last line ends the offset above the focus.
            y = (Offset * u) - Stack(_canvas, false, u, 0f, game);
        }
        // Steer onto the game's interaction message prompt, captured separately from the prompt line above so the
        // message sits on it rather than under it.
        _messageStart = AtGameMessage && GameHeight(hud, true, out float gmy) ? gmy : float.NaN;
        // Interaction lines and progress first: they're the gameplay read, headline on top, key, then its progress.
        Stack(_canvas, true, u, y, game);
        _canvas.End();
    }

    /// <summary>Where the game keeps the given world-space prompt panel inside the hud, its height in the hud root's
    /// local space, read off the prompt's transform when the prompt, the hud root or the hud's height changes. Told
    /// where it last stood when it has just gone, so a hide is never steered back on the frame after it leaves.</summary>
    private bool GameHeight(HudElement hud, bool message, out float height)
    {
        // Preloaded with the last captured height, so every early return hands back a usable
        // position.
        height = message ? _messageHeight : _gameHeight;
        var layer = GuiManager.InteractionLayer;
        var panel = layer is null || layer.WasCollected ? null : message ? layer.m_message : layer.m_interactPrompt;
        var basis = hud.Root;
        long key = message ? _messageKey : _gameKey;

        // With the panel or root gone, it keeps the height already placed in the out value. It
        // reports true only if a height was captured before, which is when the key is non-zero.
        if (panel == null || panel.WasCollected || basis == null) return key != 0;
        // The cache key mixes the panel pointer, the root's instance id shifted by 20 bits and the
        // half height in hundredths. A change to any of them re-reads the transform; otherwise the
        // stored height is reused without the InverseTransformPoint call.
        long found = panel.Pointer.ToInt64() ^ ((long)basis.GetInstanceID() << 20) ^ (long)(hud.HalfHeight * 100f);
        if (found != key)
        {
            height = basis.InverseTransformPoint(panel.transform.position).y;
            if (message) { _messageKey = found; _messageHeight = height; }
            else { _gameKey = found; _gameHeight = height; }
        }

        return true;
    }

    // Lays out the prompt stack growing down from y, drawing only when asked, and returns where the last line sits.
    private float Stack(HudCanvas canvas, bool draw, float u, float y, GameInteraction game)
    {
        // The measuring pass passes a null canvas, so every c?. call skips drawing while the
        // layout arithmetic still runs. The real canvas is still used for TextWidth.
        var c = draw ? canvas : null;
        float lastY = y;
        float extraSize = TextPx - 4f;

        if (game.Visible && (_text.Length > 0 || _key.Length > 0))
        {
            var mainColour = game.Usable ? TextColour : DisabledColour;
            float keyBox = 28f * u;
            // The key box is never narrower than 30u and otherwise fits the key with 14u of
            // padding.
            float keyBoxW = _key.Length > 0 ? System.Math.Max(30f * u, canvas.TextWidth(_key, TextPx - 2f, true) + (14f * u)) : 0f;
            float textW = canvas.TextWidth(_text, TextPx, false);
            float iconW = LeadIcon != null ? 30f * u : 0f;
            // The line is centred as a whole: icon, key box, gap (only with both a key and text)
            // and text.
            float left = -(iconW + keyBoxW + (keyBoxW > 0f && textW > 0f ? 10f * u : 0f) + textW) / 2f;

            // The lead icon sits at the head of the line.
            if (LeadIcon != null)
            {
                c?.Icon(LeadIcon, left + (12f * u), y, 24f * u, 24f * u, mainColour);
                left += iconW;
            }

            if (keyBoxW > 0f)
            {
                var keyColour = game.Usable ? UIKitColors.Faded(UIKitColors.Cockpit, 0.62f) : DisabledColour;
                float boxCenter = left + keyBoxW / 2f;
                if (KeyBox)
                {
                    c?.Frame(boxCenter, y, keyBoxW, keyBox, 8f * u, keyColour);
                }
                else
                {
                    // Four single-unit rules, each inset by half a unit, outline the key when the
                    // framed box is off.
                    c?.Rect(boxCenter, y + (keyBox / 2f) - (0.5f * u), keyBoxW, u, keyColour);
                    c?.Rect(boxCenter, y - (keyBox / 2f) + (0.5f * u), keyBoxW, u, keyColour);
                    c?.Rect(left + (0.5f * u), y, u, keyBox, keyColour);
                    c?.Rect(left + keyBoxW - (0.5f * u), y, u, keyBox, keyColour);
                }

                c?.Text(_key, boxCenter, y, TextPx - 2f, game.Usable ? KeyColour : DisabledColour, HudAlign.Centre, true);
                left += keyBoxW + 10f * u;
            }

            if (textW > 0f)
                c?.Text(_text, left, y, TextPx, mainColour, HudAlign.Left, false);

            // The hold progress underlines the text in the underline style, and is a bar below the line otherwise.
            lastY = y;
            float progress = game.Progress;
            if (progress >= 0f)
            {
                float p = Ease.Clamp01(progress);
                if (ProgressStyle == InteractionProgress.Underline && textW > 0f)
                {
                    float under = y - (TextPx * 0.62f * u);
                    c?.Rect(left + (textW / 2f), under, textW, 2f * u, UIKitColors.Faded(RingColour, 0.2f));
                    if (p > 0f) c?.Rect(left + (textW * p / 2f), under, textW * p, 2f * u, RingColour);
                }
                else
                {
                    float bar = 160f * u;
                    c?.Rect(0f, y - 22f * u, bar, 3f * u, UIKitColors.Shade);
                    if (p > 0f) c?.Rect(-bar / 2f + (bar * p / 2f), y - 22f * u, bar * p, 3f * u, RingColour);
                }
            }

            y -= 32f * u;
            if (_extra.Length > 0)
            {
                c?.Text(_extra, 0f, y, extraSize, UIKitColors.Faded(mainColour, 0.7f), HudAlign.Centre, false);
                lastY = y;
                y -= (extraSize + 8f) * u;
            }
        }

        if (game.MessageVisible && (_message.Length > 0 || game.MessageProgress >= 0f))
        {
            // When steered, the message starts at the game's message prompt.
            if (!float.IsNaN(_messageStart)) y = _messageStart;

            Color ink = game.MessageStyle switch
            {
                InteractionStyle.Scan => ScanColour,
                InteractionStyle.ScanAlarm => AlarmColour,
                InteractionStyle.Warning => DisabledColour,
                _ => TextColour
            };

            if (_message.Length > 0)
            {
                c?.Text(_message, 0f, y, TextPx - 2f, ink, HudAlign.Centre, false);
                lastY = y;
                y -= (TextPx + 2f) * u;
            }

            float scanW = 240f * u;
            if (game.MessageProgress >= 0f)
            {
                float p = Ease.Clamp01(game.MessageProgress);
                lastY = y;
                c?.Rect(0f, y, scanW, 3f * u, UIKitColors.Faded(ink, 0.2f));
                if (p > 0f) c?.Rect(-scanW / 2f + (scanW * p / 2f), y, scanW * p, 3f * u, ink);
                y -= 12f * u;
            }

            // How many of the team linked into the scan, one box per player so a held scan reads how close it is to opening.
            var scans = UIKit.Scan;
            // Team pips show only for scan styles and only when more than one player can link.
            if (scans.Active && scans.PlayersMax > 1 && (game.MessageStyle == InteractionStyle.Scan
                                                      || game.MessageStyle == InteractionStyle.ScanAlarm))
            {
                const float pip = 20f;
                float each = pip * u;
                // The pips are centred on zero. With 4 players at 20u each, they sit at -30, -10,
                // 10 and 30.
                float first = -((scans.PlayersMax - 1) * each) / 2f;
                lastY = y;
                for (int a = 0; a < scans.PlayersMax; a++)
                {
                    float px = first + a * each;
                    // Joined players get filled pips, and the open slots get faded frames.
                    if (a < scans.PlayersIn)
                        c?.Plate(px, y, 14f * u, 8f * u, 2f * u, ink);
                    else
                        c?.Frame(px, y, 14f * u, 8f * u, 2f * u, UIKitColors.Faded(ink, 0.45f));
                }

                y -= 16f * u;
            }

            y -= 6f * u;
        }

        if (ShowPickups)
        {
            var pickups = UIKit.Pickups;
            for (int i = 0; i < pickups.Count; i++)
            {
                c?.Text(pickups.Text(i), 0f, y, extraSize, UIKitColors.Faded(UIKitColors.Cockpit, 0.62f), HudAlign.Centre, false);
                lastY = y;
                y -= (extraSize + 6f) * u;
            }
        }

        // This is the y of the last thing placed, not the space below it, which is what the Above
        // measurement needs.
        return lastY;
    }
}
