/*
 * Public strip descriptions are kept here, along with the per-bar drawing that shows them in the
 * lobby. A `LobbyStrip` holds an id, its mod, a callback giving items for a player, and a cell
 * cap. `LobbyStrips` holds the registered strips and caches one canvas `Row` per strip per lobby
 * bar, keyed by the bar's native pointer and then by strip id. Each `Update` drops cache entries
 * for bars whose canvases are all dead. It then queries every strip for each bar's player and
 * positions each row beside the clothes button using the `LobbyButtons` layout. A row is redrawn
 * only when `Changed` sees a difference.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

/// <summary>One glanceable item on a player's row.</summary>
public readonly struct LobbyStripItem
{
    private readonly UIText _text;

    /// <summary>
    /// `IsEmpty` stays false even if both icon and text are null; such an item draws as a plain
    /// plate with no content.
    /// </summary>
    public LobbyStripItem(Sprite? icon, UIText text = null)
    {
        Icon = icon;
        _text = text;
        IsEmpty = false;
    }

    /// <summary>A cell with nothing in it. Drawn as an empty outlined shape so it reads as "free" rather than
    /// "missing".</summary>
    public static LobbyStripItem Empty => new(true);

    /// <summary>The sprite. Null for a text item.</summary>
    public Sprite? Icon { get; }

    /// <summary>
    /// A null text reads as `UIText.Empty`, which also covers a default-constructed item.
    /// </summary>
    public UIText Text => _text ?? UIText.Empty;

    public bool IsEmpty { get; }

    /// <summary>
    /// Used only by `Empty`.
    /// </summary>
    private LobbyStripItem(bool empty)
    {
        Icon = null;
        _text = null;
        IsEmpty = empty;
    }
}

/// <summary>A row of compact glanceable items drawn under each player's CLOTHES button in the lobby.</summary>
public sealed class LobbyStrip
{
    internal LobbyStrip(string id, UIKitMod mod, Func<SNetwork.SNet_Player, IReadOnlyList<LobbyStripItem>> items, int max)
    {
        Id = id;
        Mod = mod;
        Items = items;
        Max = max;
    }

    public string Id { get; }

    internal UIKitMod Mod { get; }

    internal Func<SNetwork.SNet_Player, IReadOnlyList<LobbyStripItem>> Items { get; }

    internal int Max { get; }

    /// <summary>Stop drawing this strip and destroy the rows it has on screen.</summary>
    public void Remove() => LobbyStrips.Remove(this);
}

internal static class LobbyStrips
{
    /// <summary>
    /// Holds what was last drawn, so `Changed` can tell whether a redraw is needed; the arrays are
    /// sized to the strip's `Max` in `Create`.
    /// </summary>
    private sealed class Row
    {
        internal MenuCanvas Canvas = null!;
        internal Sprite?[] Icons = null!;
        internal string[] Texts = null!;
        internal bool[] Free = null!;
        internal float Left, Width, Height;
        /// <summary>
        /// -1 never equals a real count, so the first `Changed` call on a row always reports a
        /// change.
        /// </summary>
        internal int Count = -1;
        internal float Scale = 1f;
    }

    private static readonly Color Fill = new(0.14f, 0.16f, 0.18f, 0.88f);
    private static readonly Color Line = new(0.92f, 0.94f, 0.96f, 0.85f);
    private static readonly Color Band = new(0.92f, 0.94f, 0.96f, 0.45f);
    private static readonly Color FreeLine = new(0.92f, 0.94f, 0.96f, 0.28f);

    private const float Cut = 12f;
    private const float PadX = 10f;
    private const float PadY = 7f;
    /// <summary>
    /// Text height as a fraction of the cell height.
    /// </summary>
    private const float TextShare = 0.3f;

    private static readonly Registry<LobbyStrip> Registered = new();
    private static readonly Dictionary<IntPtr, Dictionary<string, Row>> Rows = new();
    /// <summary>
    /// Pointers of dead bars are gathered here first and removed after the loop, because `Rows`
    /// cannot change while it is being enumerated.
    /// </summary>
    private static readonly List<IntPtr> Gone = new();

    internal static bool Add(LobbyStrip strip)
    {
        string? error = Registered.Add(strip.Id, strip);
        if (error != null)
        {
            Plugin.Error("ui-lobby-strip-not-added", "Lobby strip not added: " + error + ".");
            return false;
        }

        return true;
    }

    internal static void Remove(LobbyStrip strip)
    {
        // False means this exact instance is not registered, so no rows are touched.
        if (!Registered.Remove(strip.Id, strip)) return;
        foreach (var rows in Rows.Values)
            if (rows.Remove(strip.Id, out var row)) row.Canvas.Destroy();
    }

    internal static void Update()
    {
        // With no strips registered, the stale cache is not even pruned.
        if (Registered.Ordered.Count == 0) return;
        Gone.Clear();
        foreach (var (pointer, rows) in Rows)
        {
            // No canvas on this bar is alive any more, so it leaves the cache.
            bool any = false;
            foreach (var row in rows.Values)
                if (row.Canvas.Alive) { any = true; break; }
            if (!any) Gone.Add(pointer);
        }
        foreach (var pointer in Gone) Rows.Remove(pointer);

        var page = CellMenu.CM_PageLoadout.Current;
        if (ForgeCore.NativeObjects.Gone(page) || !page.m_isActive) return;
        var bars = page.m_playerLobbyBars;
        if (bars == null) return;
        for (int i = 0; i < bars.Length; i++)
        {
            var bar = bars[i];
            if (bar == null || bar.WasCollected) continue;
            // Each bar is synced in its own try, so one failing bar still lets the others update.
            try { Sync(bar); }
            catch (Exception ex) { Plugin.Error("ui-lobby-strips-failed-update", $"Lobby strips failed to update: {ex}"); }
        }
    }

    private static void Sync(CellMenu.CM_PlayerLobbyBar bar)
    {
        var clothes = bar.m_clothesButton;
        if (clothes == null || clothes.WasCollected) return;
        if (!Rows.TryGetValue(bar.Pointer, out var rows)) Rows[bar.Pointer] = rows = new Dictionary<string, Row>();
        var player = bar.m_player;
        // Without a player, or when the bar is inactive, `items` stays null; the count becomes 0
        // and every row on the bar is hidden.
        bool owned = player != null && bar.gameObject.activeInHierarchy;

        // `first` is the layout slot for the next shown strip; it only advances for strips that
        // draw, so hidden strips leave no gap.
        var (layout, first) = LobbyButtons.StripRows(bar.Pointer);
        float scale = layout.Scale;
        var local = clothes.transform.localPosition;
        var ordered = Registered.Ordered;
        for (int i = 0; i < ordered.Count; i++)
        {
            var strip = ordered[i];
            IReadOnlyList<LobbyStripItem>? items = null;
            if (owned)
            {
                // A throwing callback is logged and treated as having no items.
                try { items = strip.Items(player!); }
                catch (Exception ex)
                {
                    Plugin.Error("ui-lobby-strip-items-failed",
                        $"Lobby strip '{strip.Id}' items failed: {ex}");
                }
            }

            // Re-checked after the callback, in case the strip was removed or replaced while it
            // ran.
            if (!Registered.Contains(strip.Id, strip)) continue;

            // Capped at `Max`, which matches the row's array sizes; seven items with a `Max` of 5
            // draw five cells.
            int count = items == null ? 0 : Math.Min(items.Count, strip.Max);
            rows.TryGetValue(strip.Id, out var row);
            if (count == 0 || !LobbyButtons.ButtonBox(clothes, local, out var box))
            {
                // The row is hidden but not destroyed, so its canvas can be reused when items
                // return.
                if (row != null && row.Canvas.Alive && row.Canvas.Root.activeSelf) row.Canvas.Root.SetActive(false);
                continue;
            }

            // A missing or destroyed canvas is rebuilt; if the button has nothing to copy, this
            // strip is skipped for now.
            if (row == null || !row.Canvas.Alive)
            {
                var created = Create(clothes, strip);
                if (created == null) continue;
                rows[strip.Id] = row = created;
            }

            var gameObject = row.Canvas.Root;
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            var (dx, dy) = layout.At(first++, 0f);
            // The x position follows the clothes button plus the layout and global offsets; the y
            // position is centred on the button box's vertical middle.
            var position = new Vector3(local.x + dx + Plugin.OffsetX,
                local.y + dy + (box.Bottom + box.Top) / 2f + Plugin.OffsetY, local.z);
            var transform = gameObject.transform;
            // Position and scale are written only when they differ from the current values.
            if (transform.localPosition != position) transform.localPosition = position;
            if (row.Scale != scale)
            {
                row.Scale = scale;
                transform.localScale = new Vector3(row.Scale, row.Scale, 1f);
            }

            // The cell height is the button box height times the layout squash; `items` is
            // non-null here because `count` is above 0.
            if (Changed(row, strip, items!, count, box.Left, box.Width, box.Height * layout.Squash)) Draw(row, count);
        }
    }

    /// <summary>Rows this bar is showing.</summary>
    internal static int ShownOn(nint bar)
    {
        // Counts only rows whose canvas is alive and active, so hidden rows do not count.
        if (!Rows.TryGetValue(bar, out var rows)) return 0;
        int shown = 0;
        foreach (var row in rows.Values)
            if (row.Canvas.Alive && row.Canvas.Root.activeSelf) shown++;
        return shown;
    }

    /// <summary>
    /// Stores the new geometry and cells in every case, then reports whether anything differed.
    /// Text is resolved through the mod's texts, and empty cells store "".
    /// </summary>
    private static bool Changed(Row row, LobbyStrip strip, IReadOnlyList<LobbyStripItem> items, int count, float left,
        float width, float height)
    {
        bool changed = count != row.Count || left != row.Left || width != row.Width || height != row.Height;
        row.Count = count;
        row.Left = left;
        row.Width = width;
        row.Height = height;
        for (int i = 0; i < count; i++)
        {
            var item = items[i];
            string text = item.IsEmpty ? "" : item.Text.In(strip.Mod.Texts);
            if (item.Icon != row.Icons[i] || text != row.Texts[i] || item.IsEmpty != row.Free[i])
            {
                row.Icons[i] = item.Icon;
                row.Texts[i] = text;
                row.Free[i] = item.IsEmpty;
                changed = true;
            }
        }

        return changed;
    }

    private static void Draw(Row row, int count)
    {
        var c = row.Canvas;
        // Cell width and centres come from `LobbyStripLayout`; cells are vertically centred on the
        // row's origin.
        float step = LobbyStripLayout.CellWidth(row.Width, count);
        float cellHeight = row.Height;
        c.Begin();
        for (int i = 0; i < count; i++)
        {
            float x = LobbyStripLayout.CellCentre(row.Left, step, i);
            var box = new Rect(x - step / 2f, -cellHeight / 2f, step, cellHeight);
            // A free cell is drawn as a faint outline with a 16-unit plus sign in its centre, and
            // no plate.
            if (row.Free[i])
            {
                c.Frame(box, Cut, FreeLine);
                c.Rect(new Rect(x - 8f, -0.75f, 16f, 1.5f), FreeLine);
                c.Rect(new Rect(x - 0.75f, -8f, 1.5f, 16f), FreeLine);
                continue;
            }

            c.Plate(box, Cut, Fill);
            c.Frame(box, Cut, Line);
            c.Picture(UIKitSprites.CornerBand,
                new Rect(RectReads.XMin(box), RectReads.YMax(box) - 24f, 24f, 24f), Band);
            var source = row.Icons[i];
            // An icon takes precedence over text; text is drawn only when there is no usable
            // trimmed sprite, at 30% of the cell height and within the cell width minus 20.
            var sprite = source == null ? null : IconSilhouette.Trimmed(source);
            if (sprite != null)
                c.Icon(sprite, Rect.MinMaxRect(RectReads.XMin(box) + PadX, RectReads.YMin(box) + PadY,
                    RectReads.XMax(box) - PadX, RectReads.YMax(box) - PadY), Color.white);
            else if (!string.IsNullOrEmpty(row.Texts[i]))
                c.Text(row.Texts[i], x, 0f, cellHeight * TextShare, MenuLook.Line, HudAlign.Centre, step - 20f, false,
                    true);
        }

        c.End();
    }

    private static Row? Create(CellMenu.CM_LobbyScrollItem clothes, LobbyStrip strip)
    {
        var sprite = clothes.GetComponentInChildren<SpriteRenderer>(true);
        var label = clothes.GetComponentInChildren<TMPro.TextMeshPro>(true);
        if (sprite == null || label == null)
        {
            Plugin.Error("ui-lobby-strip-cannot-be-drawn-apparel", $"Lobby strip '{strip.Id}' cannot be drawn: the "
                + "APPAREL button has no sprite or text to copy.");
            return null;
        }

        // Parented to the button's parent rather than the button, named after the strip id, and
        // ordered one above the button.
        var canvas = new MenuCanvas(clothes.transform.parent, "ForgeUI.LobbyStrip." + strip.Id, sprite, label,
            MenuCanvas.TopOrder(clothes) + 1);
        return new Row { Canvas = canvas, Icons = new Sprite?[strip.Max], Texts = new string[strip.Max], Free = new bool[strip.Max] };
    }
}
