using System;
using UnityEngine;
using SNetwork;

namespace ForgeUI;

/// <summary>
///   The squad: one row per other player, in the game's own order. Each row
///   carries the player's picture, their name with a speaking mark, a
///   coloured health bar and their health as a number. When they are down or
///   grabbed the row takes the warning colour and a DOWNED/GRABBED line.
///   Host mods add tags to the rows.
/// </summary>
public sealed class HudTeammates : HudWidget
{
    /// <summary>
    /// At most eight rows are drawn; further teammates are left off, and every per-row array below
    /// is sized by this.
    /// </summary>
    const int MaxRows = 8;
    const float HeaderHeight = 22f;
    const float CellGap = 2f;
    const float CellLean = 2f;
    const float CellHeight = 5f;
    const float CellW = 44f;
    const float CellH = 20f;
    const float CellBar = 4f;
    const float ConsumableW = 32f;
    const float ChipSize = 22f;
    const float CountW = 22.5f;
    const float Gap = 5f;

    /// <summary>The tint of the player's picture.</summary>
    public UnityEngine.Color IconColour { get; set; } = UIKitColors.Faded(UIKitColors.Orange, 0.95f);
    /// <summary>What to show for a player's own picture; null or empty means no icon.</summary>
    public Func<SNetwork.SNet_Player, Sprite> Icon { get; set; }

    /// <summary>The text above the rows. Empty and without an icon the header
    ///   and its line are gone.</summary>
    public UIText Header { get; set; } = UIText.Empty;
    /// <summary>The header's icon.</summary>
    public Sprite HeaderIcon { get; set; }

    /// <summary>Behind each name row (alpha 0 or lower is none).</summary>
    public UnityEngine.Color RowBacking { get; set; } = UIKitColors.Faded(UIKitColors.Plate, 0.34f);
    /// <summary>A hairline about each name row; clear (the default) is none.
    ///   When a player is down the warning colour is drawn instead.</summary>
    public UnityEngine.Color RowFrame { get; set; } = UnityEngine.Color.clear;
    /// <summary>The corner size of the rows' plates and frames, design px.</summary>
    public float Chamfer { get; set; } = 8f;
    /// <summary>Show each player's health as a number.</summary>
    public bool ShowNumber { get; set; } = true;
    /// <summary>Show the infection bar under the health bar.</summary>
    public bool ShowInfection { get; set; } = true;
    /// <summary>The infection bar's colour.</summary>
    public UnityEngine.Color InfectionColour { get; set; } = new Color(0.35f, 0.85f, 0.45f, 0.9f);
    /// <summary>Show the player's ammo as a cell gauge at the row's right
    ///   edge; where it is not known it is not there.</summary>
    public bool ShowAmmo { get; set; } = true;
    /// <summary>The number of cells in the ammo gauge.</summary>
    public int AmmoCells { get; set; } = 4;
    /// <summary>The share of capacity the ammo gauge warns below, in
    ///   <see cref="AmmoWarnColour"/>.</summary>
    public float AmmoWarnBelow { get; set; } = 0.25f;
    /// <summary>The ammo gauge's warning colour.</summary>
    public UnityEngine.Color AmmoWarnColour { get; set; } = UIKitColors.Amber;

    /// <summary>Each row's height, design px.</summary>
    public float RowHeight { get; set; } = 38f;
    /// <summary>The pitch between rows, design px.</summary>
    public float RowStep { get; set; } = 46f;
    /// <summary>The row's width, design px.</summary>
    public float Width { get; set; } = 300f;
    /// <summary>The number of cells in the health bar; 0 draws a plain bar.</summary>
    public int Segments { get; set; }

    /// <summary>
    /// Per-row state is indexed by row position, not by player, so when the game reorders players a
    /// row keeps the previous occupant's timer and cached text until they change.
    /// </summary>
    readonly float[] _troubleSince = new float[MaxRows];
    /// <summary>
    /// Starts at -1, which no rounded health (0 to 100) can equal, so the first frame always
    /// formats the text.
    /// </summary>
    readonly int[] _healthShown = new int[MaxRows];
    readonly string[] _healthText = new string[MaxRows];
    readonly string[] _upperOf = new string[MaxRows];
    readonly string[] _upperFrom = new string[MaxRows];
    /// <summary>
    /// Tag buffers grow on demand in the loop below and never shrink.
    /// </summary>
    TeammateTag[] _tags = new TeammateTag[4];
    bool[] _tagShown = new bool[4];
    HudCanvas _canvas;

    internal HudTeammates()
    {
        for (var i = 0; i < MaxRows; i++)
        {
            _troubleSince[i] = -1f; _healthShown[i] = -1; _healthText[i] = "";
        }
    }

    internal override UIKitFont DefaultFont => UIKitFont.Tech;

    internal override void Build(HudElement hud)
    {
        _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
    }

    /// <summary>
    /// With a Look set, the look-styled rows replace the default rows entirely.
    /// </summary>
    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas == null || !_canvas.Begin()) return;
        var look = Look;
        if (look != null)
        {
            TickLook(hud, look, now);
            return;
        }
        var u = _canvas.Unit;
        var team = UIKit.Teammates;
        var count = Math.Min(team.Count, MaxRows);
        var w = Width * u;
        var step = RowStep * u;
        var h = RowHeight * u;
        var label = Show(Header);
        // The header shows only when there is at least one row and it has a label or an icon.
        var headed = count > 0 && (label.Length > 0 || HeaderIcon != null);
        var headerSpace = headed ? HeaderHeight * u : 0f;
        // The block's height is the header plus the rows without the gap after the last. Example,
        // u = 1 with 3 rows: 22 + 2 × 46 + 38 = 152.
        var block = headerSpace + (count > 0 ? (count - 1) * step + h : 0f);

        var (flowX, flowY) = HudFlow.Of(hud);
        var left = ScreenMath.Span(flowX, w);
        // Span gives the block's lower edge; adding its height gives the top, and rows are then
        // laid downward from it.
        var top = ScreenMath.Span(flowY, block) + block;

        if (headed)
        {
            var cy = top - headerSpace / 2f + 2f * u;
            var x = left;
            if (HeaderIcon != null)
            {
                _canvas.Icon(HeaderIcon, x + 7f * u, cy, 12f * u, 12f * u,
                    UIKitColors.Faded(UIKitColors.Cockpit, 0.60f));
                x += 18f * u;
            }
            if (label.Length > 0)
                x += _canvas.Text(label, x, cy, 12f,
                    UIKitColors.Faded(UIKitColors.Cockpit, 0.72f), HudAlign.Left, true) + 8f * u;
            // The header rule runs from the text's end to 6 px short of the right edge and is
            // skipped when the text reaches past that point; the end tick is drawn either way.
            var rule = left + w - 6f * u;
            if (rule > x)
                _canvas.Rect((x + rule) / 2f, cy, rule - x, u,
                    UIKitColors.Faded(UIKitColors.Cockpit, 0.2f));
            _canvas.Rect(rule + 0.5f * u, cy - 0.5f * u, u, 7f * u,
                UIKitColors.Faded(UIKitColors.Cockpit, 0.45f));
            top -= headerSpace;
        }

        var skew = Chamfer * u;

        for (var i = 0; i < count; i++)
        {
            var r = team.Get(i);
            var cy = top - h / 2f;
            var nameY = cy + 7f * u;

            Sprite icon = null;
            // A throwing picture callback is cleared, so every later row and frame draws the dash
            // instead of asking again.
            try { icon = Icon?.Invoke(r.Player); }
            catch (Exception e)
            {
                Plugin.Error("ui-teammates-picture-callback-failed-turned-off",
                    "Teammates '" + Id + "' picture callback failed and is turned off: " + e);
                Icon = null;
            }

            // A teammate who is dead counts as down here.
            var trouble = r.Downed || !r.Alive || r.Held == PlayerHold.Grabbed;
            // The first frame of trouble is kept so the pulse starts from the onset; leaving
            // trouble resets it to -1.
            if (trouble) { if (_troubleSince[i] < 0f) _troubleSince[i] = now; }
            else _troubleSince[i] = -1f;
            var pulse = GaugeMath.CriticalAlpha(MeterPulse.Critical, trouble ? now - _troubleSince[i] : -1f, now);
            var text = trouble
                ? UIKitColors.Faded(UIKitColors.Red, 0.95f * pulse)
                : UIKitColors.Faded(UIKitColors.Cockpit, 0.92f);
            if (RowBacking.a > 0f) _canvas.Plate(left + w / 2f, cy, w, h, skew, RowBacking);
            // In trouble the pulsing warning frame is drawn in place of RowFrame.
            if (trouble)
                _canvas.Frame(left + w / 2f, cy, w, h, skew,
                    UIKitColors.Faded(UIKitColors.Red, 0.8f * pulse));
            else if (RowFrame.a > 0f) _canvas.Frame(left + w / 2f, cy, w, h, skew, RowFrame);

            // A spine at the panel's edge, red while they are down.
            _canvas.Rect(left + 4f * u, cy, 2f * u, Math.Max(u, h - 16f * u),
                trouble ? text
                : UIKitColors.Faded(UIKitColors.Cockpit, 0.55f));

            var x = left + 12f * u;
            if (icon != null)
                _canvas.Icon(icon, x + 8f * u, nameY, 14f * u, 14f * u,
                    trouble ? text : IconColour);
            else
                // no picture: a short dash where it was.
                _canvas.Rect(x + 7.5f * u, nameY, 9f * u, 1.5f * u,
                    UIKitColors.Faded(UIKitColors.Cockpit, 0.42f));
            x += 22f * u;

            var nameWidth = _canvas.Text(r.Name, x, nameY, 14f, text) + 6f * u;
            // nameEnd is the left limit for everything placed from the right edge; tags stop short
            // of it.
            var nameEnd = x + nameWidth;
            if (r.Speaking)
            {
                _canvas.Rect(nameEnd + 1.5f * u, nameY, 2.5f * u, 9f * u, UIKitColors.Orange);
                nameEnd += 9f * u;
            }
            if (trouble)
            {
                var status = r.Held == PlayerHold.Grabbed
                    ? UIKit.Kit.Text("teammates.grabbed") : UIKit.Kit.Text("teammates.downed");
                _canvas.Text(status, nameEnd, nameY, 12f, text, HudAlign.Left, true);
            }

            // The right edge in: the ammo gauge, the health number, then the
            // host's tags.
            var x2 = left + w - 9f * u;
            // A negative ammo value means it is not known and the gauge is left out; when drawn it
            // takes 12 px from the right.
            if (ShowAmmo && r.Ammo >= 0f)
            {
                _canvas.CellGauge(x2 - 2.5f * u, cy, 5f * u, Math.Max(u, h - 14f * u), AmmoCells,
                    r.Ammo, AmmoWarnBelow, UIKitColors.Faded(UIKitColors.Cockpit, 0.85f), AmmoWarnColour);
                x2 -= 12f * u;
            }
            if (ShowNumber)
            {
                // Health is clamped to 0..1 and rounded to a whole percent. Example: 0.456 gives
                // 46.
                var whole = (int)MathF.Round(Ease.Clamp01(r.Health) * 100f);
                // Cached per row: this runs every frame.
                if (whole != _healthShown[i])
                {
                    _healthShown[i] = whole;
                    _healthText[i] = NumberText.Count(whole);
                }
                x2 -= _canvas.Text(_healthText[i], x2, nameY, 13f, text, HudAlign.Right, true) + 6f * u;
            }
            var tags = TeammateTags.All;
            // Buffers are regrown to twice the tag count so a few added tags do not reallocate
            // each frame; slots past tags.Count are never read.
            if (_tags.Length < tags.Count)
            {
                _tags = new TeammateTag[tags.Count * 2];
                _tagShown = new bool[tags.Count * 2];
            }
            // Only tags placed Left are drawn in this row; a tag whose Read returns false is
            // hidden for this player.
            for (var t = 0; t < tags.Count; t++)
                _tagShown[t] = tags[t].Place == TeammateTagPlace.Left
                    && tags[t].Read(r.Player, out _tags[t]);
            for (var t = 0; t < tags.Count; t++)
            {
                if (!_tagShown[t]) continue;
                var tag = _tags[t];
                // In trouble every tag takes the pulsing warning colour; otherwise the tag's own
                // colour falls back to the tag definition's colour.
                var colour = trouble ? text : tag.Colour ?? tags[t].Colour;
                // A tag's text needs more than 24 px clear of the name and its icon more than 16
                // px; tags that do not fit are dropped rather than overlapping the name.
                if (!string.IsNullOrEmpty(tag.Text) && x2 - nameEnd > 24f * u)
                    x2 -= _canvas.Text(tag.Text, x2, nameY, 12f, colour, HudAlign.Right, true) + 5f * u;
                if (tag.Icon != null && x2 - nameEnd > 16f * u)
                {
                    _canvas.Icon(tag.Icon, x2 - 6f * u, nameY, 12f * u, 12f * u, colour);
                    x2 -= 17f * u;
                }
            }
            // The bars under the name: the health on top, the infection and
            // the tags' bars below it. Each fills from its left edge.
            var barLeft = x;
            // The bars run from the name's start to 23 px (room for the ammo gauge) or 10 px short
            // of the right edge, and are at least 10 px wide. Example, u = 1, left 0, w 300, ammo
            // shown: 300 − 23 − 34 = 243.
            var barWidth = Math.Max(10f * u, left + w - (ShowAmmo ? 23f : 10f) * u - barLeft);
            var barY = cy - 6f * u;
            var barColour = UIKitColors.Faded(
                UIKitColors.Tone(MeterMath.Tone(r.Health, 0.4f, 0.25f, false), UIKitColors.Cockpit),
                0.92f * (trouble ? pulse : 1f));
            if (Segments > 0) Cells(barLeft, barY, barWidth, r.Health, barColour, u);
            else Bar(barLeft, barY, barWidth, 3f * u, r.Health, barColour);
            // Cells are 5 px tall and the plain bar is 3 px, so the next bar steps down 5.5 or 4
            // px.
            var row2 = barY - (Segments > 0 ? 5.5f : 4f) * u;
            // The infection bar appears only above zero, so a healthy player's row has no empty
            // infection track.
            if (ShowInfection && r.Infection > 0f)
            {
                Bar(barLeft, row2, barWidth, 1.5f * u, r.Infection, InfectionColour);
                row2 -= 3f * u;
            }
            // Each tag bar stacks 3 px below the one before it, in tag order.
            for (var t = 0; t < tags.Count; t++)
                if (_tagShown[t] && _tags[t].Bar is float fill)
                {
                    Bar(barLeft, row2, barWidth, 1.5f * u, fill,
                        _tags[t].Colour ?? tags[t].Colour);
                    row2 -= 3f * u;
                }

            top -= step;
        }

        _canvas.End();
    }

    /// <summary>
    /// A plain bar is a faint full-width track plus a fill growing from the left; the value is
    /// clamped to 0..1, and zero draws only the track.
    /// </summary>
    void Bar(float left, float y, float width, float height, float value, UnityEngine.Color colour)
    {
        value = Ease.Clamp01(value);
        _canvas.Rect(left + width / 2f, y, width, height, UIKitColors.Faded(UIKitColors.Cockpit, 0.13f));
        if (value > 0f)
            _canvas.Rect(left + width * value / 2f, y, width * value, height, colour);
    }

    // A slanted meter of Segments cells: each cell lights fully once the
    // value has covered it, and only the cell it stops in shows partially.
    void Cells(float left, float y, float width, float value, UnityEngine.Color colour, float u)
    {
        var count = Segments;
        var gap = CellGap * u;
        var skew = CellLean * u;
        var height = CellHeight * u;
        // Example: width 243, 5 cells, gap 2 gives (243 − 8) / 5 = 47 px per cell. Too many cells
        // for the width makes this zero or negative, and the plain bar is drawn instead.
        var cellWidth = (width - gap * (count - 1)) / count;
        if (cellWidth <= 0f) { Bar(left, y, width, 3f * u, value, colour); return; }
        value = Ease.Clamp01(value);
        for (var s = 0; s < count; s++)
        {
            var x = left + s * (cellWidth + gap);
            var f = GaugeMath.Segment(value, s, count);
            _canvas.Skew(x + cellWidth / 2f, y, cellWidth, height, skew,
                UIKitColors.Faded(UIKitColors.Cockpit, 0.12f));
            if (f > 0f)
                _canvas.Skew(x + cellWidth * f / 2f, y, cellWidth * f, height, skew * f, colour);
        }
    }

    /// <summary>The resolved look while that mod owns the screen; null draws
    ///   the default rows.</summary>
    public HudLook Look { get; set; }

    // The rows in the look's style: board, player's colour as the row's
    // stripe or dot, name and figure, the health and infection bars, then the
    // player's gear.
    void TickLook(HudElement hud, HudLook look, float now)
    {
        var c = _canvas;
        // Both early returns still call End, because Tick has already begun the canvas.
        if (!GameHudSettings.Show(HudPart.Statusbar)) { c.End(); return; }
        look = look.Scaled(GameHudSettings.Scale(HudPart.Statusbar));
        HudLookDraw.Begin(c, look);
        var unit = HudLookDraw.Stage(c, look);
        var team = UIKit.Teammates;
        var count = Math.Min(team.Count, MaxRows);
        if (count == 0) { c.End(); return; }

        var bare = look.Panel == HudPanelStyle.Bare;
        var hatched = look.Bar == HudBarStyle.Hatched;
        var cellWidth = (bare ? 40f : CellW) * unit;
        var bar = (bare ? 18f : CellH) * unit;
        var consumableWidth = (bare ? 30f : ConsumableW) * unit;
        var chipSize = (bare ? 18f : ChipSize) * unit;
        var gap = (bare ? 4f : Gap) * unit;
        var stripeRoom = (bare ? 0f : look.Stripe > 0f ? 13f : 10f) * unit;
        var margin = (bare ? 0f : 10f) * unit;
        // The gear line's width. Example, unit 1, not bare: 3 × 44 + 22 + 3 + 22.5 + 32 + 5 × 5 =
        // 236.5.
        var cellsWidth = 3f * cellWidth + chipSize + 3f * unit
            + CountW * unit + consumableWidth + 5f * gap;
        var boardWidth = stripeRoom + cellsWidth + margin;
        var textLine = 18f * unit;
        var rowText = 7f + (bare ? 1f : 2f) + 1f;
        // A row's body height. Example, unit 1, not bare: 8 + 18 + 2 + 10 + 3 + 20 + 4 + 2 = 67;
        // bare gives 56.
        var body = (bare ? 0f : 8f) * unit + textLine + 2f * unit + rowText * unit + 3f * unit
            + bar + 4f * unit + 2f * unit;
        // The pitch adds 6 px of gap when bare, none when hatched and 3 px otherwise.
        var rowHeight = body + (bare ? 6f : hatched ? 0f : 3f) * unit;

        var (left, _, _, midY) = HudLookDraw.Screen(hud);
        var boardLeft = left + 80f * unit;
        var top = midY + look.MatesBottom * unit;
        // The stack leaves out the gap after the last row. Example: 3 rows of body 67 and pitch 70
        // give 210 − 3 = 207.
        var stack = count * rowHeight - (rowHeight - body);
        // Hatched draws one plate behind the whole column instead of a plate per row, and divider
        // lines between rows.
        if (hatched)
        {
            // The board's ink behind the whole column.
            c.Plate(boardLeft + boardWidth / 2f, top + stack / 2f + 4.5f * unit,
                boardWidth, stack + 9f * unit, 0f, look.Plate);
            if (look.EdgeRule > 0f)
                c.Rect(boardLeft - look.EdgeRule * unit, top + stack / 2f,
                    c.Unit, stack + 9f * unit, HudLookDraw.Faded(look.Text, 0.30f));
        }
        // True for alternate 0.2 s spans of time, driving the grabbed flash.
        var flash = (int)(now / 0.2f) % 2 == 0;
        var size = look.Body * look.Scale;
        var meta = look.Meta * look.Scale;
        for (var i = 0; i < count; i++)
        {
            var r = team.Get(i);
            var gear = r.Gear;
            // Row 0 is the highest; rowTop is each row's top edge.
            var rowTop = top + stack - i * rowHeight;
            var downed = r.Downed || !r.Alive;
            var grabbed = r.Held == PlayerHold.Grabbed;
            // Low health (under 35%) is judged only for players who are not down.
            var low = !downed && r.Health < 0.35f;
            var playerColour = UIKit.PlayerColour(r.Slot);
            if (!bare && !hatched)
                c.Plate(boardLeft + boardWidth / 2f, rowTop - body / 2f,
                    boardWidth, body, 0f, look.Plate);
            if (!bare && look.Stripe > 0f)
                c.Rect(boardLeft + look.Stripe * unit / 2f, rowTop - body / 2f,
                    look.Stripe * unit, body, playerColour);
            if (hatched && i > 0)
                c.Rect(boardLeft + boardWidth / 2f, rowTop + (rowHeight - body) / 2f,
                    boardWidth - CellH * unit, c.Unit,
                    HudLookDraw.Faded(look.Text, 0.12f));

            var x = boardLeft + stripeRoom;
            var nameCenter = rowTop - (bare ? 0f : 3f * unit) - textLine / 2f;
            if (look.NameDot)
            {
                // A coloured dot where the stripe was.
                c.Plate(x + 3f * unit, nameCenter, 6f * unit, 6f * unit, 1.8f * unit, playerColour);
                x += 12f * unit;
            }
            // A downed or dead player's figure reads 0 whatever their health.
            var figure = downed ? 0 : (int)MathF.Round(Ease.Clamp01(r.Health) * 100f);
            var figureText = look.Figure(figure);
            var figureWidth = Math.Max(28f * unit, c.TextWidth(figureText, size, look.BoldFigures));
            var nameRoom = bare ? 130f : boardLeft + boardWidth - margin - figureWidth - 8f * unit - x;
            var rawName = Name(r.Name, look, i);
            HudLookDraw.Font(c, look, look.Name);
            // The name is fitted to the lesser of the room before the figure and 130 design px.
            var name = c.FitText(rawName, size, look.BoldText, Math.Min(nameRoom, 130f * unit));
            var nameWidth = c.Text(name, x, nameCenter, size,
                look.NamesInColour ? UIKitColors.Readable(playerColour) : look.Text, HudAlign.Left, look.BoldText);
            HudLookDraw.Font(c, look, look.Face);
            var figureColour = downed || low ? look.Danger : look.Text;
            // When bare, the figure follows the name, at least 58 px from the name's start;
            // otherwise it is right-aligned at the board's inner margin.
            if (bare)
                c.Text(figureText, x + Math.Max(nameWidth, 58f * unit) + 8f * unit, nameCenter,
                    size, figureColour, HudAlign.Left, look.BoldFigures);
            else
                c.Text(figureText, boardLeft + boardWidth - margin, nameCenter,
                    size, figureColour, HudAlign.Right, look.BoldFigures);

            // A grabbed companion's cells flash every 0.2s.
            var hudLeft = boardLeft + stripeRoom;
            var hudWidth = cellsWidth;
            var healthY = nameCenter - textLine / 2f - 2f * unit - 2f * unit;
            var healthColour = look.Text;
            // Down or low always shows danger; grabbed alternates between danger and the normal
            // colour.
            var cellColour = downed || low ? look.Danger
                : grabbed && flash ? look.Danger : healthColour;
            HudLookDraw.Bar(c, look, hudLeft, healthY, hudWidth,
                (bare ? 3f : 4f) * unit, downed ? 0f : r.Health, cellColour, false, 10, unit);
            var infectionY = healthY - (bare ? 3f : 4f) * unit - 0.5f * unit;
            // A negative infection skips the bar; zero still draws the empty track, unlike the
            // default rows.
            if (r.Infection >= 0f)
                Infection(c, look, hudLeft, infectionY, hudWidth, 3f * unit, r.Infection, unit);

            // The gear: three weapon cells, the pack with its uses, then the
            // consumable.
            var consumableY = infectionY - 3.5f * unit - bar / 2f;
            var gearLeft = hudLeft;
            Item(c, look, gear.Primary, gearLeft, consumableY, cellWidth, bar, unit); gearLeft += cellWidth + gap;
            Item(c, look, gear.Special, gearLeft, consumableY, cellWidth, bar, unit); gearLeft += cellWidth + gap;
            Item(c, look, gear.Tool, gearLeft, consumableY, cellWidth, bar, unit); gearLeft += cellWidth + gap;
            if (gear.Pack != ResourcePackKind.None)
            {
                HudLookDraw.PackIcon(c, look, gearLeft + chipSize / 2f, consumableY, chipSize, gear.Pack);
                c.Text(look.Times(gear.PackUses), gearLeft + chipSize + 3f * unit, consumableY,
                    meta, look.Text, HudAlign.Left, look.BoldFigures);
            }
            // The pack slot's room is always taken, so the consumable keeps its place when there
            // is no pack.
            gearLeft += chipSize + 3f * unit + CountW * unit + gap;
            if (gear.Consumable != null || gear.Consumables > 0)
                HudLookDraw.Cell(c, look, gearLeft, consumableY, consumableWidth, bar,
                    gear.Consumable, -1f, false, unit);

        }
        c.End();
    }

    static void Item(HudCanvas c, HudLook look, TeammateItem item,
        float left, float y, float width, float height, float s)
    {
        // An absent item still draws an empty cell so the three weapon slots keep their layout.
        if (!item.Present)
        {
            HudLookDraw.Cell(c, look, left, y, width, height, null, -1f, false, s);
            return;
        }
        HudLookDraw.Cell(c, look, left, y, width, height, item.Icon, item.Ammo,
            item.Infinite, s);
    }

    internal static void Infection(HudCanvas c, HudLook look, float left, float y,
        float width, float height, float value, float s)
    {
        // Classic uses the shared bar; other styles drain from the right edge. Example: width 100,
        // value 0.3 fills from left + 70 to left + 100.
        if (look.Bar == HudBarStyle.Classic)
        {
            HudLookDraw.Bar(c, look, left, y, width, height, value, look.Infection, true, 10, s, look.Line);
            return;
        }
        value = Ease.Clamp01(value);
        c.Rect(left + width / 2f, y, width, height, look.Line);
        if (value > 0f)
            c.Rect(left + width - width * value / 2f, y, width * value, height, look.Infection);
    }

    string Name(string name, HudLook look, int row)
    {
        if (!look.UpperNames) return name;
        // Comparing by reference re-uppercases only when a different string instance arrives, so a
        // steady name allocates nothing per frame.
        if (!ReferenceEquals(_upperFrom[row], name))
        {
            _upperFrom[row] = name; _upperOf[row] = name.ToUpperInvariant();
        }
        return _upperOf[row];
    }
}
