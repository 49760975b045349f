/*
 * Draws the player's carried items as a stacked panel, either in its own card-and-rows form or,
 * when a Look is set, as that look's ladder. In its own form, Prepare runs first each frame: it
 * reads up to MaxRows inventory rows, springs each row's height toward a card or row height,
 * refreshes the cached figure strings through Track and reports the panel's total size. Tick then
 * walks the same rows from the top down, drawing each one as a card or as a compact row depending
 * on how far its height has opened. With a Look set, Prepare stops early and Tick hands everything
 * to TickLook, which lays out the held panel, the other rows, a sentry row and a carry row, and
 * publishes where the ladder ended. Per-slot marks and locks set through Mark and Lock are shared
 * by both forms.
 */
using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP.Utils;
using Player;
using TMPro;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The ammunition panel's list: every carried weapon, the one in hand drawn as a
/// card - a large icon, a large clip against a lesser reserve, a cell strip of the
/// magazine and a reserve bar - the rest as compact rows. Every row's height springs
/// toward its state, so selecting a weapon grows its card while the card it left
/// shortens. A row's plate flashes when its reserve grows, and a card whose clip runs
/// low turns red and pulses once the magazine is empty. A Title, when set, heads the
/// panel. With a Look set, the list is drawn as that look's ladder instead.
/// </summary>
public sealed class HudLoadout : HudWidget
{
    // The most rows tracked.
    const int MaxRows = 12;
    // One slot of each kind, for the per-slot icons Mark sets.
    const int SlotKinds = 16;

    /// <summary>
    /// Created in Build; Prepare and Tick do nothing while it is still null.
    /// </summary>
    HudCanvas       _canvas;
    /// <summary>
    /// Each row's current drawn height, eased toward its target in Prepare and read back in Tick.
    /// </summary>
    readonly float[] _height = new float[MaxRows];
    /// <summary>
    /// The slot last seen at each row index; a change means a new occupant, which resets that row's
    /// cached reads.
    /// </summary>
    readonly Player.InventorySlot[] _slotOf = new Player.InventorySlot[MaxRows];
    readonly int[] _clip = new int[MaxRows];
    readonly int[] _reserve = new int[MaxRows];
    readonly int[] _percent = new int[MaxRows];
    /// <summary>
    /// Display strings cached by Track and rebuilt only when the clip, reserve or percent they come
    /// from changes.
    /// </summary>
    readonly string[] _clipText = new string[MaxRows];
    readonly string[] _reserveText = new string[MaxRows];
    readonly string[] _pairText = new string[MaxRows];
    readonly string[] _percentText = new string[MaxRows];
    /// <summary>
    /// When each row's reserve last rose. Starting at -10 keeps any flash from showing on the first
    /// frames.
    /// </summary>
    readonly float[] _flashAt = new float[MaxRows];
    /// <summary>
    /// False until Prepare has laid out one frame, so the first layout snaps heights to their
    /// targets instead of easing from zero.
    /// </summary>
    bool _primed;
    /// <summary>
    /// The row count Prepare sized, which bounds Tick so it never reads heights Prepare did not
    /// set.
    /// </summary>
    int  _count;
    /// <summary>
    /// The whole panel's height from Prepare: title, carry row, rows and gaps.
    /// </summary>
    float _total;
    // The carry row's height, and the Title's - zero while either is absent.
    float _carryHeight;
    float _titleHeight;
    const string Infinite = "∞";
    // The card's plate and fine frame alphas.
    const float CardPlate = 0.62f;
    const float CardFrame = 0.45f;
    // The held resource pack's kind, read on an inventory change, not per frame.
    ResourcePackKind _packKind;
    // When each row's magazine ran dry, or -1 while it holds rounds; drives the card's pulse.
    readonly float[] _emptySince = new float[MaxRows];
    internal override UIKitFont DefaultFont => UIKitFont.Tech;

    public UIText Title { get; set; } = UIText.Empty;
    public float CardWidth { get; set; } = 340;
    public float CardHeight { get; set; } = 132;
    public float RowWidth { get; set; } = 300;
    public float RowHeight { get; set; } = 26;
    public float RowGap { get; set; } = 6;
    /// <summary>Draws the card's magazine as a strip of cells.</summary>
    public bool CellStrip { get; set; } = true;
    /// <summary>Draws each row's kind word beside its name.</summary>
    public bool KindLabels { get; set; } = true;
    public UnityEngine.Color Accent { get; set; } = UIKitColors.Orange;
    /// <summary>The magazine share at and below which the card reads low.</summary>
    public float LowAt { get; set; } = 0.15f;

    /// <summary>
    /// Looked up per look through Get, for the carry row's icon and the ammo icon beside reserves.
    /// </summary>
    readonly LookSprite _carryIcon = new LookSprite("symbol_carry_item");
    readonly LookSprite _ammoIcon = new LookSprite("symbol_ammo_bullet");
    /// <summary>
    /// A single wrap cache for row names in the look ladder: the lines, and the name, room and size
    /// they were wrapped for.
    /// </summary>
    readonly List<string> _nameLines = new List<string>();
    string _wrappedName = "";
    float _wrappedRoom = -1;
    float _wrappedPx = -1;

    /// <summary>
    /// Starts at -1 so the first PackKind call always reads.
    /// </summary>
    int _packVersion = -1;

    /// <summary>
    /// The resource pack in hand's kind, read from its first-person instance; cached
    /// until the inventory changes.
    /// </summary>
    ResourcePackKind PackKind()
    {
        // The inventory version changes on inventory changes, so comparing it avoids reading the
        // backpack every frame.
        var version = UIKit.Inventory.Version;
        if (version != _packVersion)
        {
            _packVersion = version;
            _packKind = ReadPackKind();
        }
        return _packKind;
    }

    /// <summary>
    /// Reads the local backpack's resource-pack slot and casts its instance to the first-person
    /// pack to get its type. Any failure along the way, whether a null step or an exception, gives
    /// ResourcePackKind.None.
    /// </summary>
    static ResourcePackKind ReadPackKind()
    {
        try
        {
            var backpack = PlayerBackpackManager.LocalBackpack;
            if (backpack != null
                && backpack.TryGetBackpackItem(InventorySlot.ResourcePack, out var item)
                && item?.Instance?.TryCast<Gear.ResourcePackFirstPerson>() is { } pack)
            {
                return TeammateGearReading.KindOf(pack.m_packType);
            }
        }
        catch (Exception e)
        {
            Plugin.Error("ui-loadout-pack-kind-unreadable",
                "The held resource pack's kind could not be read; it is drawn without its icon: " + e);
        }
        return ResourcePackKind.None;
    }

    /// <summary>Marks a slot's row with a sprite and a kind word in its place.</summary>
    public void Mark(InventorySlot slot, Sprite icon, UIText kind)
    {
        // The cast to uint turns a negative slot into a large value, so one comparison rejects
        // both negative slots and those at or above SlotKinds.
        var i = (int)slot;
        if ((uint)i >= SlotKinds)
            return;
        _markIcon[i] = icon;
        _markKind[i] = kind;
    }

    /// <summary>
    /// Sets whether a slot is locked. A locked slot hides its key cap and is drawn faded in compact
    /// rows; out-of-range slots are ignored.
    /// </summary>
    public void Lock(InventorySlot slot, bool locked)
    {
        var i = (int)slot;
        if ((uint)i < SlotKinds)
            _locked[i] = locked;
    }

    internal HudLoadout()
    {
        for (var i = 0; i < MaxRows; i++)
        {
            // int.MinValue means "not yet seen". Track rebuilds strings on the first real read and
            // skips the reserve-rise flash, since there is no earlier value.
            _clip[i] = _reserve[i] = _percent[i] = int.MinValue;
            _clipText[i] = _reserveText[i] = _pairText[i] = _percentText[i] = "";
            _flashAt[i] = -10;
            // -1 means the magazine is not empty.
            _emptySince[i] = -1;
        }
    }

    /// <summary>
    /// A slot's ammo, clip and reserve together, overriding what the inventory row reads.
    /// </summary>
    public Func<InventorySlot, LoadoutAmmo?> AmmoSource { get; set; }

    internal override void Build(HudElement hud)
    {
        _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
    }

    /// <summary>
    /// Fetches inventory row i and, when AmmoSource returns a value for its slot, swaps in that
    /// ammo through WithAmmo; otherwise the row is used as it is.
    /// </summary>
    InventoryRow RowOf(GameInventory inventory, int i)
    {
        var row = inventory.Row(i);
        return AmmoSource?.Invoke(row.Slot) is { } ammo ? row.WithAmmo(ammo) : row;
    }

    /// <summary>Track one row's reads and flash on a reserve rise.</summary>
    void Track(int i, in InventoryRow r, float now)
    {
        // The row's reads, flashed when the reserve rises: never on first sight.
        var clip = r.Clip;
        var reserve = r.Reserve;
        // ReserveRel below zero means no relative reserve, kept as -1. For example 0.456 rounds to
        // 46.
        var percent = r.ReserveRel >= 0f ? (int)MathF.Round(r.ReserveRel * 100f) : -1;
        if (clip != _clip[i] || reserve != _reserve[i])
        {
            // The flash fires only when there was an earlier reserve and the new one is larger, so
            // the first sight and any drop never flash.
            if (_reserve[i] != int.MinValue && reserve > _reserve[i])
                _flashAt[i] = now;
            // The figures, tabular, rebuilt only when they change.
            _clipText[i] = clip >= 0 ? NumberText.Tabular(NumberText.Count(clip)) : "";
            _reserveText[i] = reserve >= 0 ? "/" + NumberText.Tabular(NumberText.Count(reserve)) : "";
            // Consumable-like slots show a count, "×N", taken from the reserve, else from the
            // clip. Other slots show "clip | reserve" when both are known, else whichever one is
            // known, else nothing.
            _pairText[i] = r.Slot is InventorySlot.Consumable or InventorySlot.Pickup or InventorySlot.InLevelCarry or InventorySlot.ConsumableHeavy
                ? reserve >= 0 ? $"×{NumberText.Count(reserve)}" : clip >= 0 ? $"×{NumberText.Count(clip)}" : ""
                : clip >= 0 && reserve >= 0 ? NumberText.Tabular($"{NumberText.Count(clip)} | {NumberText.Count(reserve)}")
                : clip >= 0 ? NumberText.Tabular(NumberText.Count(clip)) : reserve >= 0 ? NumberText.Tabular(NumberText.Count(reserve)) : "";
            _clip[i] = clip;
            _reserve[i] = reserve;
        }
        if (percent != _percent[i])
        {
            _percentText[i] = percent >= 0 ? $"{NumberText.Count(percent)}%" : "";
            _percent[i] = percent;
        }

        // The magazine empty: remember since when, for the card's pulse.
        if (r.ClipSize > 0 && r.Clip >= 0 && !r.Infinite && r.Clip == 0)
        {
            if (_emptySince[i] < 0)
                _emptySince[i] = now;
        }
        else
            _emptySince[i] = -1;
    }

    internal override void Prepare(HudElement hud, float now)
    {
        // The frame step is clamped to 0..0.1 s, so a stall cannot make the spring jump. The very
        // first call uses 0.
        var dt = _lastPrepare < 0 ? 0f : Math.Clamp(now - _lastPrepare, 0f, 0.1f);
        _lastPrepare = now;
        // A missing canvas, a hidden hud or a set Look all clear _primed. That makes the next
        // laid-out frame snap straight to its heights.
        if (_canvas == null || !hud.Visible)
        {
            _primed = false;
            return;
        }

        if (Look != null)
        {
            _primed = false;
            return;
        }

        // Sizes scale with the hud's half height against 540. For example, a half height of 1080
        // gives u = 2, so CardHeight 132 becomes 264.
        var u  = hud.HalfHeight > 0 ? hud.HalfHeight / 540f : 1f;
        var inventory = UIKit.Inventory;
        var n  = Math.Min(inventory.Count, MaxRows);
        var card = CardHeight * u;
        var row  = RowHeight  * u;
        var gap  = RowGap     * u;
        // The fraction of the remaining distance covered this frame. At dt = 1/60 s this is 1 -
        // e^(-0.467) ≈ 0.37, and the frame-rate-independent form keeps the spring's speed the same
        // at any frame rate.
        var ease = 1f - MathF.Exp(-dt * 28f); // ~160ms spring to the new heights
        var total = 0f;
        for (var k = 0; k < n; k++)
        {
            var r = RowOf(inventory, k);
            // A different slot at this index means the row now shows another item. Its cached
            // reads are cleared so Track rebuilds them without flashing, and its height jumps to
            // its target.
            if (_slotOf[k] != r.Slot)
            {
                _slotOf[k] = r.Slot;
                _clip[k] = _reserve[k] = _percent[k] = int.MinValue;
                _height[k] = r.Selected ? card : row; // a new occupant starts at rest
            }
            var target = r.Selected ? card : row;
            // With card 132 and row 26, a newly selected row at 26 moves to about 26 + 106 × 0.37
            // ≈ 65 on its first 60 Hz frame.
            _height[k] = _primed ? _height[k] + (target - _height[k]) * ease : target;
            // Gaps go only between rows, never before the first.
            total += _height[k] + (k > 0 ? gap : 0f);
            Track(k, r, now);
        }
        _primed = true;
        _count = n;
        var hasCarry = inventory.Carrying;
        _carryHeight = hasCarry ? 44f * u : 0;
        _titleHeight = Show(Title).Length > 0 ? 24f * u : 0;
        // The carry row is followed by a gap only when rows come after it, matching the spacing
        // Tick uses.
        _total = _titleHeight + _carryHeight + (hasCarry && n > 0 ? gap : 0f) + total;
        hud.SetDrawn(CardWidth * u, _total);
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas == null || !_canvas.Begin())
            return;
        var look = Look;
        if (look != null)
        {
            TickLook(hud, look, now);
            return;
        }

        var u = _canvas.Unit;
        var inventory = UIKit.Inventory;
        // Bounded by _count as well, in case the inventory grew since Prepare; rows past _count
        // have no eased height yet.
        var n = Math.Min(_count, Math.Min(inventory.Count, MaxRows));
        var row = RowHeight * u;
        var card = CardHeight * u;
        var gap = RowGap * u;
        var title = Show(Title);
        // The carry row is drawn only if Prepare also sized it, so the drawn content never exceeds
        // the reported height.
        var hasCarry = inventory.Carrying && _carryHeight > 0f;
        var rest = _carryHeight;
        var head = _titleHeight;
        var panel = _total;

        var (anchorX, anchorY) = HudFlow.Of(hud);
        var right = ScreenMath.Span(anchorX, CardWidth * u) + CardWidth * u;
        // y starts at the panel's top edge, and each section below lowers it by its own height.
        var y = ScreenMath.Span(anchorY, panel) + panel;

        if (title.Length > 0)
        {
            // The title is right-aligned. A faint rule fills whatever is left of RowWidth to its
            // left, after a 10-unit gap.
            var width = _canvas.Text(title, right, y - 8f * u, 14f, UIKitColors.Faded(UIKitColors.Cockpit, 0.7f), HudAlign.Right);
            var room = RowWidth * u - width - 10f * u;
            if (room > 0)
                _canvas.Rect(right - width - 10f * u - room / 2f, y - 8f * u, room, u, UIKitColors.Faded(UIKitColors.Cockpit, 0.15f));
            y -= head;
        }

        if (hasCarry)
        {
            var w = CardWidth * u;
            var cy = y - rest / 2f;
            _canvas.Plate       (right - w / 2f, cy, w, rest, 12f * u, UIKitColors.Faded(UIKitColors.Plate, CardPlate));
            _canvas.Frame       (right - w / 2f, cy, w, rest, 12f * u, UIKitColors.Faded(UIKitColors.Cockpit, CardFrame));
            // A thin accent bar along the carry plate's right edge.
            _canvas.Rect        (right - 1.5f * u, cy, 3f * u, rest - 12f * u, Accent);
            _canvas.Text        (UIKit.Kit.Text("loadout.carrying"), right - w + 14f * u, cy + 9f * u, 14f, Accent, HudAlign.Left);
            _canvas.Text        (inventory.CarryName, right - 14f * u, cy - 6f * u, 21f, UIKitColors.Faded(UIKitColors.Cockpit, 0.95f), HudAlign.Right, bold: true);
            y -= rest + (n > 0 ? gap : 0f);
        }

        for (var i = 0; i < n; i++)
        {
            var r  = RowOf(inventory, i);
            var h  = _height[i];
            var cy = y - h / 2f;
            // How far this row has opened from row height toward card height, 0..1. The Max(1,
            // ...) guards against a CardHeight no larger than RowHeight. With row 26 and card 132,
            // a height of 79 gives 0.5.
            var open = Ease.Clamp01((h - row) / Math.Max(1f, card - row));

            if (open > 0.5f)
                Card(i, in r, right, cy, h, open, now, u); // below the midpoint the compact row reads better
            else
                Compact(i, in r, right, cy, h, now, u, inventory);

            y -= h + gap;
        }

        _canvas.End();
    }

    /// <summary>Draws the selected row wide: a large icon, a large clip against a
    /// lesser reserve, the magazine as a strip of cells and the reserve as a thin
    /// bar. A slot with no clip shows one wide figure.</summary>
    void Card(int i, in InventoryRow r, float right, float cy, float h, float open, float now, float u)
    {
        var width = CardWidth * u;
        var centre = right - width / 2f;
        // Every card alpha is scaled by the open fraction, so the card fades in as it grows.
        var splash = open; // already eased by the row spring
        _canvas.Plate(centre, cy, width, h, 14f * u, UIKitColors.Faded(UIKitColors.Plate, CardPlate * splash));
        _canvas.Frame(centre, cy, width, h, 14f * u, UIKitColors.Faded(UIKitColors.Cockpit, CardFrame * splash));
        _canvas.Rect(right - 1.5f * u, cy, 3f * u, h - 16f * u, UIKitColors.Faded(Accent, splash));

        var top  = cy + h / 2f;
        var slot = (int)r.Slot;
        // A slot counts as marked when Mark has given it an icon or a kind word.
        var marked = (uint)slot < SlotKinds && (_markIcon[slot] != null || _markKind[slot] != null);
        var kind       = KindLabels ? Kind(in r, slot) : "";
        // The kind word is skipped when it would only repeat the name, ignoring case.
        if (kind.Length > 0 && !string.Equals(kind, r.Name, StringComparison.OrdinalIgnoreCase))
            _canvas.Text(kind, right - width + 14f * u, top - 15f * u, 14f, UIKitColors.Faded(Accent, splash), HudAlign.Left);
        var textRight = right - 14f * u;
        // A key cap is drawn for slots outside the mark range, or for unlocked ones, and only when
        // the row has a key. The name then shifts left past the cap.
        if ((uint)slot >= SlotKinds || !_locked[slot])
        if (r.Key.Length > 0)
        {
            var keyWidth = KeyCap.Width(_canvas, r.Key);
            KeyCap.Draw(_canvas, textRight - keyWidth / 2f, top - 18f * u, keyWidth, 22f * u, r.Key, UIKitColors.Faded(Accent, 0.9f * splash), UIKitColors.Faded(UIKitColors.Bright, splash));
            textRight -= keyWidth + 10f * u;
        }
        var nameWidth = _canvas.Text(r.Name, textRight, top - 18f * u, 21f, UIKitColors.Faded(UIKitColors.Cockpit, splash), HudAlign.Right, bold: true);
        if (marked && _markIcon[slot] != null)
            _canvas.Icon(_markIcon[slot], textRight - nameWidth - 16f * u, top - 18f * u, 22f * u, 22f * u, UIKitColors.Faded(Accent, splash));

        // The held gun's icon, white-silhouetted, and the figures beside it share one row.
        var mid = cy - 4f * u;
        // Drawn only when a silhouette can be made from the row's icon.
        if (r.Icon != null && IconSilhouette.Of(r.Icon) is { } glyph)
            _canvas.Icon(glyph, right - width + 14f * u + 96f * u, mid + 2f * u, 192f * u, 62f * u, UIKitColors.Faded(UIKitColors.Bright, splash));

        // The magazine's share; a stockless tool is never low.
        var share = r.ClipSize > 0 && r.Clip >= 0 ? (float)r.Clip / r.ClipSize : 1f;
        var low = !r.Infinite && r.Clip >= 0 && r.ClipSize > 0 && share <= LowAt;
        // The pulse's age comes from _emptySince; -1 is passed while the magazine still holds
        // rounds.
        var pulse = GaugeMath.CriticalAlpha(MeterPulse.Critical, _emptySince[i] < 0 ? -1f : now - _emptySince[i], now);
        // Only a low magazine takes the red, pulsed colour; otherwise the figure stays in the
        // cockpit tint.
        var colour = low ? UIKitColors.Faded(UIKitColors.Red, 0.95f * splash * pulse) : UIKitColors.Faded(UIKitColors.Cockpit, 0.95f * splash);
        var edge = right - 14f * u;
        if (r.Infinite)
            _canvas.Text(Infinite, edge, mid, 54f, colour, HudAlign.Right, bold: true);
        else if (r.Clip >= 0)
        {
            // The reserve is drawn first at the right edge so its width is known. The big clip
            // figure is then set 6 units to its left, and the reserve caption sits above the
            // reserve only when there is one.
            var reserveWidth = _reserveText[i].Length > 0 ? _canvas.Text(_reserveText[i], edge, mid - 10f * u, 20f, UIKitColors.Faded(UIKitColors.Cockpit, 0.72f * splash), HudAlign.Right) : 0;
            if (reserveWidth > 0)
                _canvas.Text(UIKit.Kit.Text("loadout.reserve"), edge, mid + 12f * u, 14f, UIKitColors.Faded(UIKitColors.Cockpit, 0.6f * splash), HudAlign.Right);
            _canvas.Text(_clipText[i], edge - reserveWidth - 6f * u, mid, 54f, colour, HudAlign.Right, bold: true);
        }
        else if (_pairText[i].Length > 0 || _percentText[i].Length > 0)
            _canvas.Text(_pairText[i].Length > 0 ? _pairText[i] : _percentText[i], edge, mid, 34f, colour, HudAlign.Right, bold: true);

        // The magazine's cells along the card's foot, filled by the total ammo share when
        // known, else by the magazine's; the reserve's thin bar beneath them.
        var foot = cy - h / 2f;
        var leftX = right - width + 14f * u;
        var stripWidth = width - 28f * u;
        var totalRel = r.TotalRel;
        if (CellStrip && r.ClipSize > 0 && r.Clip >= 0)
        {
            // The cell count comes from the magazine size, with 60 passed as a cap; the strip's
            // width is split evenly across the cells.
            var cells = GaugeMath.ArcCells(r.ClipSize, 60);
            var pitch = stripWidth / cells;
            // The whole-ammo share is used when known, else the magazine's. For example, a fill of
            // 0.5 over 20 cells lights 10.
            var fill = totalRel >= 0f ? totalRel : share;
            var lit = (int)MathF.Round(fill * cells);
            // The strip turns red by its own fill, which can differ from the big figure's low test
            // when TotalRel is used.
            var stripLow = !r.Infinite && fill <= LowAt;
            for (var s = 0; s < cells; s++)
            {
                var tint = s < lit
                    ? stripLow ? UIKitColors.Faded(UIKitColors.Red, 0.95f * splash * pulse) : UIKitColors.Faded(UIKitColors.Cockpit, 0.86f * splash)
                    : UIKitColors.Faded(UIKitColors.Cockpit, 0.13f * splash);
                // Each cell is centred in its pitch, with a 2-unit gap between cells and a width
                // of at least one unit.
                _canvas.Rect(leftX + pitch * (s + 0.5f), foot + 16f * u, Math.Max(u, pitch - 2f * u), 5f * u, tint);
            }
        }
        if (r.ReserveRel >= 0f)
        {
            var rel = Ease.Clamp01(r.ReserveRel);
            // A faint full-width track, then a fill anchored at the left edge whose length is the
            // reserve share.
            _canvas.Rect(leftX + stripWidth / 2f, foot + 9f * u, stripWidth, u * 1.5f, UIKitColors.Faded(UIKitColors.Cockpit, 0.13f * splash));
            if (rel > 0f)
                _canvas.Rect(leftX + stripWidth * rel / 2f, foot + 9f * u, stripWidth * rel, u * 1.5f, UIKitColors.Faded(UIKitColors.Cockpit, CardPlate * splash));
        }
    }

    /// <summary>One row in the compact form: its key, its figures at the value
    /// column, its name and, room allowing, its kind word.</summary>
    void Compact(int i, in InventoryRow r, float right, float cy, float h, float now, float u, GameInventory inventory)
    {
        var width = RowWidth * u;
        var slot = (int)r.Slot;
        // Slots outside the mark range are never locked.
        var locked = (uint)slot < SlotKinds && _locked[slot];
        var alpha = locked ? 0.3f : 0.92f;
        var colour = UIKitColors.Faded(UIKitColors.Cockpit, alpha);

        var since = now - _flashAt[i];
        // The plate flash fades linearly over 0.3 s: 0.15 s after a rise it is at 0.5, and from
        // 0.3 s on it is 0.
        var flash = since < 0.3f ? 1f - since / 0.3f : 0f; // a reserve rise, fading over 0.3s

        CompactRow.Plate(_canvas, right, cy, width, h, flash, UIKitColors.Faded(UIKitColors.Cockpit, 0.6f * alpha));
        var keyWidth = !locked && r.Key.Length > 0 ? KeyCap.Width(_canvas, r.Key) : 0f;
        if (keyWidth > 0f)
            KeyCap.Draw(_canvas, CompactRow.KeyCentre(right, keyWidth, u), cy, keyWidth, 20f * u, r.Key, UIKitColors.Line, colour);

        // edge follows the right end of whatever the value column drew, so the kind word can check
        // later that it will not overlap.
        var valueLeft = CompactRow.ValueLeft(right, width, u);
        var barWidth = 64f * u;
        var lowY = cy - h / 2f + 5f * u;

        var edge = valueLeft;
        switch (r.Slot)
        {
            case InventorySlot.GearMelee:
                // The melee stamina bar shows only while stamina is known and not full; at 0.999
                // or above it is hidden.
                if (r.Stamina is >= 0f and < 0.999f)
                {
                    Bar(valueLeft, cy, barWidth, 2f * u, r.Stamina, colour);
                    edge = valueLeft + barWidth;
                }
                break;
            case InventorySlot.GearClass:
                if (r.Infinite)
                    edge = valueLeft + _canvas.Text(Infinite, valueLeft, cy, 16f, colour, HudAlign.Left, bold: true);
                else if (_percentText[i].Length > 0)
                {
                    edge = valueLeft + Math.Max(barWidth, _canvas.Text(_percentText[i], valueLeft, cy + 3f * u, 16f, colour, HudAlign.Left, bold: true));
                    Bar(valueLeft, lowY, barWidth, 2f * u, r.ReserveRel, colour);
                }
                break;
            case InventorySlot.ResourcePack:
            {
                var share = Ease.Clamp01(r.ReserveRel);
                // Five skewed segments 11 units apart, each lit when GaugeMath.Segment gives its
                // share of the total above 0.5. The percent follows at 58 units.
                for (var s = 0; s < 5; s++)
                    _canvas.Skew(valueLeft + s * 11f * u + 4.5f * u, cy, 9f * u, 10f * u, 3f * u, GaugeMath.Segment(share, s, 5) > 0.5f ? colour : UIKitColors.Faded(UIKitColors.Cockpit, 0.13f));
                edge = valueLeft + 55f * u;
                if (_percentText[i].Length > 0)
                    edge = valueLeft + 58f * u + _canvas.Text(_percentText[i], valueLeft + 58f * u, cy, 16f, colour, HudAlign.Left, bold: true);
                break;
            }
            // The hacking tool shows no value.
            case InventorySlot.HackingTool:
                break;
            default:
            {
                if (r.Infinite)
                    edge = valueLeft + _canvas.Text(Infinite, valueLeft, cy, 16f, colour, HudAlign.Left, bold: true);
                else if (_pairText[i].Length > 0)
                {
                    edge = valueLeft + _canvas.Text(_pairText[i], valueLeft, cy + 3f * u, 16f, colour, HudAlign.Left, bold: true);
                    // The weapons' reserve bar under their figures.
                    if (r.ReserveRel >= 0 && (r.Slot is InventorySlot.GearStandard or InventorySlot.GearSpecial))
                    {
                        Bar(valueLeft, lowY, barWidth, 2f * u, r.ReserveRel, colour);
                        edge = Math.Max(edge, valueLeft + barWidth);
                    }
                }
                break;
            }
        }

        // The name is right-aligned left of the key. The mark icon and then the kind word follow
        // further left, each lowering nameRight.
        var nameRight = CompactRow.NameRight(right, keyWidth, u);
        var named = _canvas.Text(r.Name, nameRight, cy, 16f, colour, HudAlign.Right);
        nameRight -= named + 6f * u;
        if ((uint)slot < SlotKinds && _markIcon[slot] != null)
        {
            _canvas.Icon(_markIcon[slot], nameRight - 8f * u, cy, 16f * u, 16f * u, UIKitColors.Faded(Accent, (locked ? 0.4f : 1f) * 0.9f));
            nameRight -= 20f * u;
        }
        var kind = KindLabels ? Kind(in r, slot) : "";
        // The kind word is drawn only if its measured width still leaves 10 units of room past the
        // value column's edge.
        if (kind.Length > 0 && !string.Equals(kind, r.Name, StringComparison.OrdinalIgnoreCase)
            && nameRight - _canvas.TextWidth(kind, 14f, false) >= edge + 10f * u)
            _canvas.Text(kind, nameRight, cy, 14f, UIKitColors.Faded(UIKitColors.Cockpit, 0.78f * (locked ? 0.4f : 1f)), HudAlign.Right);
    }

    /// <summary>
    /// A kind word set through Mark replaces the row's own kind.
    /// </summary>
    string Kind(in InventoryRow r, int slot) =>
        (uint)slot < SlotKinds && _markKind[slot] != null ? Show(_markKind[slot]) : r.Kind;

    /// <summary>What draws beside each name, by slot: a marked icon, its kind word,
    /// and whether the slot is locked.</summary>
    readonly Sprite[] _markIcon = new Sprite[SlotKinds];
    readonly UIText[] _markKind = new UIText[SlotKinds];
    readonly bool[] _locked = new bool[SlotKinds];

    float _lastPrepare = -1;

    // One slot's fill bar at a set height, the figure's share of its ceiling.
    void Bar(float left, float y, float width, float height, float value, UnityEngine.Color colour)
    {
        value = Ease.Clamp01(value);
        _canvas.Rect(left + width / 2f, y, width, height, UIKitColors.Faded(UIKitColors.Cockpit, 0.13f));
        if (value > 0)
            _canvas.Rect(left + width * value / 2f, y, width * value, height, colour);
    }
    public HudLook Look { get; set; }

    /// <summary>The loadout's lowest drawn edge, in units up from the screen's foot,
    /// or NaN before the look has drawn.</summary>
    internal static float LookListBottom { get; private set; } = float.NaN;

    /// <summary>The ladder drawn with the look: the held row as a large panel, the
    /// rest as rows above it, then the sentry's ammo and the carried item.</summary>
    void TickLook(HudElement hud, HudLook look, float now)
    {
        // With the inventory part hidden in the settings, the bottom is reported as 0 and the
        // canvas is still ended.
        if (!GameHudSettings.Show(HudPart.Inventory))
        {
            LookListBottom = 0;
            _canvas.End();
            return;
        }
        // The look is rescaled by the inventory part's scale setting before any size is taken from
        // it.
        look = look.Scaled(GameHudSettings.Scale(HudPart.Inventory));
        HudLookDraw.Begin(_canvas, look);
        var s = HudLookDraw.Stage(_canvas, look);
        var inventory = UIKit.Inventory;
        var n = Math.Min(inventory.Count, MaxRows);
        var (_, screenRight, screenBottom, _) = HudLookDraw.Screen(hud);
        var right = screenRight - 80 * s;
        var y = screenBottom - 44 * s;
        var start = y;
        var bare = look.Panel == HudPanelStyle.Bare;
        var metal = look.Bar == HudBarStyle.Hatched;
        // Row heights and gaps depend on the look: bare 24 and 7, hatched 28 and 3, otherwise 30
        // and 4, all times the stage scale.
        var rowHeight = (bare ? 24f : metal ? 28f : 30f) * s;
        var rowGap = (bare ? 7f : metal ? 3f : 4f) * s;
        var reload = inventory.ReloadProgress;
        // Only the first selected row is held; any later selected row draws as an ordinary row.
        var held = -1; // the row drawn in full: the first selected one
        for (var i = 0; i < n && held < 0; i++)
            if (inventory.Row(i).Selected)
                held = i;
        if (held >= 0)
        {
            // A non-negative reload progress means a reload is under way, which makes the held
            // panel taller to fit the reload bar.
            var cardHeight = HeldHeight(look, s, reload >= 0);
            Held(_canvas, look, RowOf(inventory, held), right, y, cardHeight, s, reload);
            y -= cardHeight + rowGap;
        }
        for (var i = 0; i < n; i++)
            if (i != held)
                y -= Row(_canvas, look, RowOf(inventory, i), right, y, rowHeight, s) + rowGap;
        if (look.EdgeRule > 0f && n > 0)
        {
            // The rule spans everything drawn from the start down to the current y.
            var rule = start - y;
            _canvas.Rect(right + look.EdgeRule * s, start - rule / 2, _canvas.Unit, rule, HudLookDraw.Faded(look.Text, 0.3f));
        }
        if (inventory.SentryAmmo >= 0) // the sentry's ammo, its own row with the tool's icon
        {
            UnityEngine.Sprite icon = null;
            // The sentry row borrows the icon of the first GearClass row, if there is one.
            for (var i = 0; i < n && icon == null; i++)
                if (inventory.Row(i).Slot == InventorySlot.GearClass)
                    icon = inventory.Row(i).Icon;
            var reading = look.Percent((int)MathF.Round(inventory.SentryAmmo * 100f));
            Extra(_canvas, look, right, y - rowHeight / 2, rowHeight, s,
                icon != null ? IconSilhouette.Of(icon) : null, 44f, look.Tool, UIKit.Kit.Text("loadout.sentry"), reading, "",
                _ammoIcon.Get(look));
            y -= rowHeight + rowGap;
        }
        if (inventory.Carrying) // the level item, its own row at the ladder's top
        {
            Extra(_canvas, look, right, y - rowHeight / 2, rowHeight, s,
                _carryIcon.Get(look), 22f, look.Objective, inventory.CarryName, UIKit.Kit.Text("loadout.drop"), inventory.CarryDropKey, null);
            y -= rowHeight + rowGap;
        }
        // The ladder's extent from the screen's foot to its last row, converted to canvas units.
        LookListBottom = (screenBottom - y) / _canvas.Unit;
        _canvas.Alpha = 1;
        _canvas.End();
    }

    /// <summary>
    /// Sums the held panel's parts for the look's style. For a look that is neither bare nor
    /// hatched: 20 + 36 + 2 + Hero + 7 + 7 = 72 + Hero, and 82 + Hero while reloading (6 plus a
    /// 4-unit bar), all times s.
    /// </summary>
    static float HeldHeight(HudLook look, float s, bool reloading) =>
        ((look.Panel == HudPanelStyle.Bare ? 4f : look.Bar == HudBarStyle.Hatched ? 18f : 20f)
         + (look.Panel == HudPanelStyle.Bare ? 66f : look.Bar == HudBarStyle.Hatched ? 40f : 36f) + 2f + look.Hero
         + (look.Panel == HudPanelStyle.Bare ? 10f : 7f) + (look.Bar == HudBarStyle.Hatched ? 12f : look.Panel == HudPanelStyle.Bare ? 3f : 7f)
         + (reloading ? 6 + ReloadHeight(look) : 0)) * s;

    /// <summary>
    /// The reload bar's thickness: 1 for bare, 3 for hatched, otherwise 4.
    /// </summary>
    static float ReloadHeight(HudLook look) => look.Panel == HudPanelStyle.Bare ? 1 : look.Bar == HudBarStyle.Hatched ? 3 : 4;

    /// <summary>
    /// Draws a one-line extra row such as the sentry or carry row. It takes space from the right
    /// edge inward, first the value, then the value icon, then the key cap, and fits the label into
    /// whatever room is left of the icon.
    /// </summary>
    static void Extra(HudCanvas c, HudLook look, float right, float cy, float h, float s, Sprite icon, float iconWidth, UnityEngine.Color tint, string label, string value, string key, Sprite valueIcon)
    {
        var bare = look.Panel == HudPanelStyle.Bare;
        var width = look.ExtraWidth * s;
        if (!bare)
            c.Plate(right - width / 2, cy, width, h, 0, look.PlateLight);
        else
            c.Rect(right - width / 2, cy - h / 2, width, c.Unit, look.Line);
        var fontSize = look.Body * look.Scale;
        var left = right - width + (bare ? 0f : 10f) * s;
        if (icon != null)
        {
            c.Icon(icon, left + iconWidth * s / 2, cy, iconWidth * s, h - 6 * s, tint);
            left += (iconWidth + 8) * s;
        }
        var edge = right - (bare ? 0f : 12f) * s;
        if (value.Length > 0)
            edge -= c.Text(value, edge, cy, fontSize, look.Text, HudAlign.Right, look.BoldFigures);
        if (valueIcon != null)
        {
            c.Icon(valueIcon, edge - 13f * s, cy, 18f * s, 18f * s, look.Dim);
            edge -= 22f * s;
        }
        if (key.Length > 0)
        {
            var cap = 20f * s;
            // When look.Keys is zero the cap's width is measured from the key text plus 8, at
            // least the cap size; otherwise HudLookDraw.Key's returned width is used.
            var keyWidth = (byte)look.Keys == 0 ? Math.Max(cap, c.TextWidth(key, look.Meta * look.Scale, true) + 8f * s)
                : HudLookDraw.Key(c, look, key, 0, 0, cap, s, false, true);
            HudLookDraw.LightKey(c, look, key, edge - 4f * s - keyWidth / 2f, cy, cap, s, look.Meta * look.Scale);
            edge -= keyWidth + 4 * s;
        }
        // The row's name, fitted to the room the value and key left.
        HudLookDraw.Font(c, look, look.Label);
        var nameSize = bare ? look.Meta * look.Scale : fontSize;
        var nameRoom = edge - 8 * s - left;
        // Names left with 10 units of room or less are skipped entirely rather than squeezed.
        if (nameRoom > 10 * s)
            c.Text(c.FitText(label, nameSize, false, nameRoom), left, cy, nameSize, look.Dim);
        HudLookDraw.Font(c, look, look.Face);
    }

    /// <summary>
    /// Draws one non-held ladder row: key cap, icon, name and value column. It returns the row's
    /// height, which grows when the name wraps.
    /// </summary>
    float Row(HudCanvas c, HudLook look, in InventoryRow r, float right, float top, float h, float s)
    {
        var bare = look.Panel == HudPanelStyle.Bare;
        var width = look.SlotWidth * s;
        var left = right - width;
        var fontSize = look.Body * look.Scale;
        var slot = (int)r.Slot;
        var locked = (uint)slot < SlotKinds && _locked[slot];
        var bindX = left + (bare ? 0f : 8f) * s;
        var bindStart = bindX;
        if (!locked && r.Key.Length > 0)
            bindX += HudLookDraw.Key(c, look, r.Key, 0, 0, 20f * s, s, false, true) + 8f * s;

        var icon = (bare ? 44f : 60f) * s;
        // A resource pack always has an icon, drawn from its pack kind; other slots need a
        // silhouette of their icon.
        var hasIcon = r.Slot == InventorySlot.ResourcePack || (r.Icon != null && IconSilhouette.Of(r.Icon) != null);
        var iconLeft = bindX;
        if (hasIcon)
            bindX += icon + 8f * s;

        // The value's own column, measured first, so the name knows its room.
        var value = Value(look, in r);
        var valueWidth = value.Length > 0 ? c.TextWidth(value, fontSize, look.BoldFigures) : 0f;

        // The ladder shows the kind word, falling back to the name when there is none.
        var kind = r.Kind.Length > 0 ? r.Kind : r.Name;
        HudLookDraw.Font(c, look, look.Label);
        var room = right - (bare ? 0f : 12) * s - valueWidth - 8f * s - bindX;
        var nameSize = bare ? look.Meta * look.Scale : fontSize;

        // A name that overruns its room wraps, and the row grows to hold its lines.
        var lines = 1;
        if (room > 10 * s && c.TextWidth(kind, nameSize, false) > room)
        {
            // The cached lines are reused only when the same string object is wrapped to the same
            // room at the same size. The single cache is shared by every row, so a row whose
            // inputs differ from the previous call re-wraps.
            if ((object)kind != _wrappedName || room != _wrappedRoom || nameSize != _wrappedPx)
            {
                _wrappedName = kind;
                _wrappedRoom = room;
                _wrappedPx = nameSize;
                _nameLines.Clear();
                c.Wrap(kind, nameSize, false, room, _nameLines);
            }
            lines = Math.Max(1, _nameLines.Count);
        }
        var lineStep = nameSize * 1.2f;
        // For example, a 14-unit name in two lines needs 2 × 16.8 + 6s, and the row takes that or
        // h, whichever is larger.
        var rowHeight = Math.Max(h, lines * lineStep + 6f * s);
        var rowCy = top - rowHeight / 2;
        if (!bare)
            c.Plate(right - width / 2, rowCy, width, rowHeight, 0, look.PlateLight);
        else
            c.Rect(right - width / 2, rowCy - rowHeight / 2, width, c.Unit, look.Line);
        if (room > 10 * s)
        {
            if (lines == 1)
                c.Text(kind, bindX, rowCy, nameSize, look.Dim);
            else
                for (var l = 0; l < lines; l++)
                    c.Text(_nameLines[l], bindX, rowCy + (lines - 1) * lineStep / 2 - l * lineStep, nameSize, look.Dim);
        }
        HudLookDraw.Font(c, look, look.Face);
        if (!locked && r.Key.Length > 0)
            HudLookDraw.Key(c, look, r.Key, bindStart + 10f * s, rowCy, 20f * s, s, false, false);
        if (r.Slot == InventorySlot.ResourcePack)
            HudLookDraw.PackIcon(c, look, iconLeft + icon / 2, rowCy, h - 6f * s, PackKind());
        else if (hasIcon)
            c.Icon(IconSilhouette.Of(r.Icon), iconLeft + icon / 2, rowCy, icon, h - 6f * s, look.Text);
        if (value.Length > 0)
            c.Text(value, right - (bare ? 0f : 12) * s, rowCy, fontSize,
                KindColour(look, r.Slot), HudAlign.Right, look.BoldFigures);
        return rowHeight;
    }

    /// <summary>
    /// Draws the held row as the ladder's large panel: name, key and icon, a big figure with the
    /// reserve beside it, an optional reload bar, and a share bar or cells. Its layout differs
    /// between the bare look and the others.
    /// </summary>
    void Held(HudCanvas c, HudLook look, in InventoryRow r, float right, float top, float h, float s, float reload)
    {
        var bare = look.Panel == HudPanelStyle.Bare;
        var metal = look.Bar == HudBarStyle.Hatched;
        var width = look.HeldWidth * s;
        var left = right - width;
        HudLookDraw.Panel(c, look, left, top, width, h, s, true, false, -6f);
        var edge = (bare ? 0f : 14f) * s;
        var rule = (bare ? 0f : metal ? 8f : 9f) * s;
        var fontSize = look.Body * look.Scale;

        var heroSize = look.Hero * look.Scale;
        var fineSize = look.Em * look.Scale;
        var icon = r.Icon != null ? IconSilhouette.Of(r.Icon) : null;
        float metalCy;
        if (bare)
        {
            // The bare look: the icon across the panel's top, the name and key under it.
            if (r.Slot == InventorySlot.ResourcePack)
                HudLookDraw.PackIcon(c, look, right - 20 * s, top - 20f * s, 40 * s, PackKind());
            else if (icon != null)
                c.Icon(icon, right - 80 * s, top - 20f * s, 160 * s, 40 * s, look.Text);
            var nameCy = top - 44 * s - 11 * s;
            var keyWidth = r.Key.Length > 0 ? HudLookDraw.Key(c, look, r.Key, 0, 0, 20 * s, s, true, true) : 0f;
            if (keyWidth > 0f)
                HudLookDraw.Key(c, look, r.Key, right - keyWidth / 2, nameCy, 20 * s, s, true, false);
            HudLookDraw.Font(c, look, look.Label);
            var nameRight = right - keyWidth - 9 * s;
            c.Text(c.FitText(r.Name, fontSize, true, width - keyWidth - 9 * s), nameRight, nameCy, fontSize, look.Text, HudAlign.Right, true);
            HudLookDraw.Font(c, look, look.Face);
            // metalCy is the vertical centre the big figure's line is laid out from, under the
            // name in either layout.
            metalCy = nameCy - 11 * s - 2 * s;
        }
        else
        {
            var nameY = top - rule - (metal ? 20f : 18f) * s;
            var bindX = left + edge;
            if (r.Key.Length > 0)
                bindX += HudLookDraw.Key(c, look, r.Key, bindX + 10f * s, nameY, 20f * s, s, true, false) + 10f * s;
            var iconWidth = 80f * s;
            var iconHeight = (metal ? 40f : 44f) * s;
            if (r.Slot == InventorySlot.ResourcePack)
                HudLookDraw.PackIcon(c, look, right - edge - iconHeight / 2, nameY, iconHeight, PackKind());
            else if (icon != null)
                c.Icon(icon, right - edge - iconWidth / 2, nameY, iconWidth, iconHeight, look.Text);
            c.Text(c.FitText(r.Name, fontSize, true, right - edge - iconWidth - 10f * s - bindX), bindX, nameY, fontSize, look.Text, HudAlign.Left, true);
            metalCy = top - rule - (metal ? 40f : 36f) * s - 2f * s;
        }

        var share = Share(in r);
        // Below a 20% share the big figure turns to the danger colour in the bare look and to the
        // warning colour otherwise. A share of -1 keeps the text colour.
        var colour = share >= 0f && share < 0.2f ? bare ? look.Danger : look.Warn : look.Text;
        var big = Big(look, in r);
        var bigy = metalCy - heroSize / 2;
        // The reserve beside the big figure, at the fine size.
        var eaches = r.Clip >= 0 && r.Reserve >= 0 && !r.Infinite ? look.Figure(r.Reserve) : "";
        var pack = _ammoIcon.Get(look);
        if (bare)
        {
            // In the bare look everything is right-aligned: the reserve goes at the right edge,
            // the ammo icon to its left, then the big figure.
            var beside = right;
            if (eaches.Length > 0)
            {
                beside -= c.Text(eaches, beside, bigy - heroSize * 0.18f, fineSize, look.Text, HudAlign.Right) + 4f * s;
                if (pack != null)
                {
                    c.Icon(pack, beside - 9 * s, bigy - heroSize * 0.18f, 18f * s, 18f * s, look.Dim);
                    beside -= 22f * s;
                }
                beside -= 12 * s;
            }
            if (big.Length > 0)
                c.Text(big, beside, bigy, heroSize, colour, HudAlign.Right, look.BoldFigures);
        }
        else
        {
            // The other looks run left to right: the big figure, then a "×" in the hatched look or
            // the ammo icon otherwise, then the reserve.
            var beside = left + edge;
            if (big.Length > 0)
                beside += c.Text(big, beside, bigy, heroSize, colour, HudAlign.Left, look.BoldFigures) + 12 * s;
            if (eaches.Length > 0)
            {
                var eachesY = bigy - heroSize * 0.16f;
                if (metal)
                {
                    beside += c.Text("×", beside, eachesY, look.Meta * look.Scale, HudLookDraw.Faded(look.Text, 0.7f));
                }
                else if (pack != null)
                {
                    c.Icon(pack, beside + 9 * s, eachesY, 18f * s, 18f * s, look.Dim);
                    beside += 22f * s;
                }
                c.Text(eaches, beside, eachesY, fineSize, metal ? look.Text : look.Dim, HudAlign.Left, true);
            }
        }

        var barTop = bigy - heroSize / 2 - (bare ? 10f : 7f) * s;
        var barWidth = width - 2 * edge;
        // A reload bar is drawn only while a reload is under way. At 0 only its faint track shows,
        // and the fill grows with the progress.
        if (reload >= 0)
        {
            var mark = ReloadHeight(look) * s;
            var cgy = barTop - (metal ? 12f : bare ? 3f : 7f) * s - 6 * s - mark / 2;
            c.Rect(left + edge + barWidth / 2, cgy, barWidth, mark, new UnityEngine.Color(1, 1, 1, 0.18f));
            if (reload > 0f)
                c.Rect(left + edge + barWidth * reload / 2, cgy, barWidth * reload, mark, bare || metal ? look.Text : look.Accent);
        }
        // A row with no share, such as one with no clip and no relative reserve, stops here
        // without a bar.
        if (share < 0)
            return;
        if (metal)
        {
            // Separate cells, one per round up to thirty, lit by the share.
            var cells = r.ClipSize > 0 && r.Clip >= 0 ? Math.Min(r.ClipSize, 30) : 10;
            var cellWidth = 4f * s;
            var pitch = 7f * s;
            var filled = (int)MathF.Round(share * cells);
            for (var k = 0; k < cells && left + edge + k * pitch + cellWidth <= right - edge; k++)
                c.Rect(left + edge + k * pitch + cellWidth / 2, barTop - 6 * s, cellWidth, 12 * s,
                    k < filled ? look.Text : HudLookDraw.Faded(look.Text, 0.16f));
        }
        else
        {
            var cells = r.ClipSize > 0 && r.Clip >= 0 ? Math.Min(r.ClipSize, 30) : 10;
            var barHeight = (bare ? 3 : 7) * s;
            HudLookDraw.Bar(c, look, left + edge, barTop - barHeight / 2, barWidth, barHeight, share, look.Text, false, cells, s);
        }
    }

    /// <summary>The row's bar share: the melee weapon's stamina, the magazine's
    /// share, or the reserve's; -1 when there is none.</summary>
    static float Share(in InventoryRow r)
    {
        if (r.Slot == InventorySlot.GearMelee)
            return r.Stamina;
        if (r.Infinite)
            return 1f;
        if (r.ClipSize > 0 && r.Clip >= 0)
            return Ease.Clamp01((float)r.Clip / r.ClipSize);
        return r.ReserveRel >= 0 ? Ease.Clamp01(r.ReserveRel) : -1f;
    }

    /// <summary>The held panel's big reading: the consumables lead with their
    /// count, the rest with their clip or stock. Empty where there is nothing
    /// to say.</summary>
    static string Big(HudLook look, in InventoryRow r)
    {
        if (r.Slot == InventorySlot.GearMelee)
            return ""; // the stamina bar is its read
        if (r.Infinite)
            return Infinite;
        // Consumable-like slots show a count, from the reserve else the clip. Other slots show the
        // clip, else the reserve as a percent, else nothing.
        return r.Slot is InventorySlot.Consumable or InventorySlot.Pickup or InventorySlot.InLevelCarry or InventorySlot.ConsumableHeavy
            ? r.Reserve >= 0 ? look.Times(r.Reserve) : r.Clip >= 0 ? look.Times(r.Clip) : ""
            : r.Clip >= 0 ? look.Figure(r.Clip)
            : r.ReserveRel >= 0 ? look.Percent((int)MathF.Round(r.ReserveRel * 100f)) : "";
    }

    /// <summary>A row's value column: a short figure for its stock.</summary>
    static string Value(HudLook look, in InventoryRow r)
    {
        // Melee always shows a dash in the value column.
        if (r.Slot == InventorySlot.GearMelee)
            return "–";
        if (r.Infinite)
            return Infinite;
        switch (r.Slot)
        {
            case InventorySlot.GearClass:
            case InventorySlot.ResourcePack:
                return r.ReserveRel >= 0 ? look.Percent((int)MathF.Round(r.ReserveRel * 100f)) : "";
            case InventorySlot.Consumable:
            case InventorySlot.Pickup:
            case InventorySlot.InLevelCarry:
            case InventorySlot.ConsumableHeavy:
                return r.Reserve >= 0 ? look.Times(r.Reserve) : r.Clip >= 0 ? look.Times(r.Clip) : "";
            default:
                // For the remaining slots the column shows the reserve first, falling back to the
                // clip.
                return r.Reserve >= 0 ? look.Figure(r.Reserve)
                    : r.Clip >= 0 ? look.Figure(r.Clip) : "";
        }
    }

    /// <summary>
    /// The standard and special weapons take the dim colour, the class tool the tool tint, and all
    /// other slots the text colour.
    /// </summary>
    static UnityEngine.Color KindColour(HudLook look, InventorySlot slot) =>
        slot is InventorySlot.GearStandard or InventorySlot.GearSpecial ? look.Dim
        : slot == InventorySlot.GearClass ? look.Tool
        : look.Text;
}
