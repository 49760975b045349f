/*
 * Drives a loadout picker that borrows the lobby bar's native pop-up scroll window. It rescales
 * and moves that window, adds a column of slot cards to the left of its background, and fills the
 * content list with entry cards built from the bar's card prefab, all described by a PickerSource.
 * Open builds a Picker, which becomes Current. Refresh re-reads the source and rebuilds only the
 * tabs, slot cards or entry cards whose tab or count changed, then redraws. Each frame, Tick runs
 * Watch for drags, wheel scrolling and culling, then destroys cards parked in Dying. Close or a
 * game pop-up calls TakeDown, which puts the native window back and releases everything the picker
 * made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CellMenu;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The native info box of a pick sits to the right of the loadout popup, so the picker lays its own
/// slot column out to the left of the native window and fits the pair into the popup's width. Every
/// card it adds is its own, built from the bar's card prefab; the native window is put back on close.
/// </summary>
internal sealed partial class Picker
{
    // The tabbed window's measured place, not this card's: the card sits lower.
    private const float NativeWindowY = 350f;
    /// <summary>
    /// Window-local distance kept between the slot column's right edge and the native background's
    /// left edge.
    /// </summary>
    private const float Gap = 12f;
    private const float ContentPadding = 5f;
    /// <summary>
    /// Inset of the slot tiles and scroll strips inside the column, and part of the vertical room
    /// LayOutColumn subtracts from the background height.
    /// </summary>
    private const float ColumnPadding = 14f;
    /// <summary>
    /// Space between slot tiles; SettleLayout also scales it to world units as the clearance kept
    /// under lifted tab headers.
    /// </summary>
    private const float TileGap = 10f;
    /// <summary>
    /// Room at the column's top above the first tile, taken out of the height before tiles are
    /// sized.
    /// </summary>
    private const float TitleHeight = 52f;
    private const float MaxTile = 140f;
    /// <summary>
    /// Local gap between the entry list and the info box; ListRight multiplies it by the window's
    /// world x scale.
    /// </summary>
    private const float ListGap = 30f;
    /// <summary>
    /// Width given to the window, and the width Fit adds to the background's left edge to find the
    /// block's right end.
    /// </summary>
    private const float PickerWidth = 1380f;
    private const float TileWidth = 330f;
    /// <summary>
    /// Tabs past this count are dropped by Refresh, and SelectTab and Pick treat them as out of
    /// range.
    /// </summary>
    private const int MaxTabs = 5;
    private const float TabGap = 4f;
    private const float TabReach = 6f;
    /// <summary>
    /// How far, in local units scaled to world, the first entry card must sit below the
    /// background's top edge.
    /// </summary>
    private const float ListInset = 8f;
    /// <summary>
    /// Height of each scroll strip shown above and below the slot tiles when they do not all fit.
    /// </summary>
    private const float ScrollStrip = 24f;
    private const float TitleBar = 50f;
    /// <summary>
    /// Width kept free at the right end of the title box in DrawFrame.
    /// </summary>
    private const float CloseRoom = 64f;
    /// <summary>
    /// Horizontal gap between the two half-cells of a grid row.
    /// </summary>
    private const float GridGap = 14f;

    /// <summary>
    /// The one picker in use: set at the start of the constructor and cleared by TakeDown, so null
    /// means none is open.
    /// </summary>
    internal static Picker Current { get; private set; }

    // The source the open popup is drawn for.
    internal PickerSource Source { get; }

    /// <summary>
    /// Source and frame of the last TakeDown; Toggle reads them so a second toggle in the frame the
    /// picker closed closes rather than reopens.
    /// </summary>
    private static PickerSource _lastClosed;
    /// <summary>
    /// Starts at -1 so no frame matches before the first close.
    /// </summary>
    private static int _closedFrame = -1;
    /// <summary>
    /// Set by TakeDown; the next Tick on a later frame runs IconSilhouette.Sweep once and clears
    /// it.
    /// </summary>
    private static bool _sweep;

    // Only the newest Open call may build a picker.
    private static long _openRequest;
    /// <summary>
    /// Holds the close reason only while Close runs HidePopup; the finally puts it back to null.
    /// </summary>
    private static string _closing;

    // Cards the picker stopped owning, left for Tick to destroy.
    private static readonly System.Collections.Generic.List<UnityEngine.GameObject> Dying = new();

    private readonly CM_PlayerLobbyBar _bar;
    private readonly CM_ScrollWindow _window;
    private readonly GameObject _column;
    private readonly GameObject _decoration;
    private readonly GameObject _cardPrefab;
    private PickerColumnSkin _columnSkin;
    private PickerDetailSkin _detail;
    private nint _detailBox;
    /// <summary>
    /// Slot tile rectangle in a slot card's local space, centred on the native clothes button's box
    /// and TileWidth wide.
    /// </summary>
    private Rect _tile;
    private CM_Item _columnHitArea;
    private RouteKey _columnRoute;
    /// <summary>
    /// The whole column in window-local space; also the area WheelSlots checks the cursor against.
    /// </summary>
    private Rect _columnBox;
    private Rect _upStrip;
    private Rect _downStrip;
    /// <summary>
    /// Window-local y of the first visible tile's top edge, below the title and, when scrolling,
    /// below the up strip.
    /// </summary>
    private float _tilesTop;
    /// <summary>
    /// Index of the slot shown in the column's first row; PlaceSlots keeps it within 0 to slot
    /// count minus rows.
    /// </summary>
    private int _slotFirst;
    private CM_Item _scrollUp;
    private CM_Item _scrollDown;
    private RouteKey _scrollUpRoute;
    private RouteKey _scrollDownRoute;
    /// <summary>
    /// Window scale and position captured before the picker touches the window; TakeDown restores
    /// both.
    /// </summary>
    private readonly Vector3 _windowScale;
    private readonly Vector3 _windowPosition;
    /// <summary>
    /// Window-local x and y that Fit chose, before the page pan is subtracted; HoldStill reapplies
    /// it.
    /// </summary>
    private Vector2 _pinned;
    /// <summary>
    /// True while the constructor runs: Pin, Watch and the game pop-up prefix leave the picker
    /// alone, and Refresh skips column layout and frame drawing.
    /// </summary>
    private bool _opening;
    private bool _disposed;
    private int _slot;
    private string _warning;
    private bool _hasClear;
    private string _slotsHeader;
    private IReadOnlyList<UIControl> _controls;
    private PickerFrameSkin _frame;
    private CM_Item _gear;
    private CM_Item _titleBar;
    private RouteKey _gearRoute;
    private RouteKey _barRoute;
    private bool _settings;
    /// <summary>
    /// Last value passed to the frame's ShowMore, so Cull calls it only when the value changes.
    /// </summary>
    private bool _more;
    private PickerPanel _panel;
    private PickerInfo _info;
    /// <summary>
    /// Active track rectangle of the panel control being pressed, in _detailSpace, used by
    /// FollowPanel to turn the cursor into a fraction.
    /// </summary>
    private Rect _dragTrack;
    private Transform _detailSpace;
    /// <summary>
    /// Grid layout is chosen only when the current tab has entries rather than controls and the
    /// source asks for PickerLayout.Grid.
    /// </summary>
    private bool _grid;
    /// <summary>
    /// Distance between the first two entry cards; BuildEntries sets it to 0 so Grid measures again
    /// for each new set of cards.
    /// </summary>
    private float _pitch;
    private Rect _rowBox;
    private float _cellSpan;

    /// <summary>
    /// Closes when this source is open, or when this source was taken down earlier in the same
    /// frame; any other source is opened, which first closes the current picker.
    /// </summary>
    internal static void Toggle(CM_PlayerLobbyBar bar, PickerSource source)
    {
        if (Current?.Source == source || (_closedFrame == Time.frameCount && _lastClosed == source))
            Close("toggle");
        else
            Open(bar, source);
    }

    /// <summary>
    /// Runs before the bar's own pop-up methods, so the picker gives up the shared window before
    /// the game fills it.
    /// </summary>
    [PatchGroup(PatchGroup.Picker)]
    [HarmonyPatch]
    private static class BarShowOwnPopup
    {
        /// <summary>
        /// ShowBoosterImplantSelect is matched by name over every declared method, so each overload
        /// of it is patched; the other three are looked up as single methods.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(CM_PlayerLobbyBar), nameof(CM_PlayerLobbyBar.ShowWeaponSelectionPopup));
            yield return AccessTools.Method(typeof(CM_PlayerLobbyBar), nameof(CM_PlayerLobbyBar.ShowClothesSelect));
            yield return AccessTools.Method(typeof(CM_PlayerLobbyBar), nameof(CM_PlayerLobbyBar.ShowBoosterImplantTeamView));
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(CM_PlayerLobbyBar)))
                if (m.Name == nameof(CM_PlayerLobbyBar.ShowBoosterImplantSelect))
                    yield return m;
        }

        /// <summary>
        /// Any failure is logged and swallowed, so the game's own method still runs after this
        /// prefix.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(CM_PlayerLobbyBar __instance, System.Reflection.MethodBase __originalMethod)
        {
            try
            {
                // The game is putting its own pop-up up, so the picker cannot share the window.
                var open = Current;
                // A picker still inside its constructor is skipped; otherwise it is taken down
                // with closing false, so the window is neither hidden nor cleared before the game
                // uses it.
                if (open != null && !open._opening)
                    open.TakeDown(closing: false, via: "game-popup " + __originalMethod.Name);

                // Strips collected items from the window's lists so the game's method finds only
                // live ones.
                if (__instance.m_popupScrollWindow != null) Picker.DropDeadItems(__instance.m_popupScrollWindow);
            }
            catch (Exception e) { Plugin.Error("ui-preparing-games-own-pop-up-failed", "Preparing the game's own pop-up failed: " + e); }
        }
    }

    // Our row cards, not the game's.
    private readonly System.Collections.Generic.List<(CM_LobbyScrollItem card, PickerSlotSkin skin, RouteKey route)> _slots = new();
    /// <summary>
    /// Entry -1 is the clear card, which BuildEntries adds before entries 0 and up when the source
    /// has one.
    /// </summary>
    private readonly System.Collections.Generic.List<(CM_LobbyScrollItem card, int entry, PickerRowSkin skin, RouteKey route)> _entryCards = new();
    private readonly PickerTabsSkin _tabSkin = new();
    /// <summary>
    /// Tab header transforms SettleLayout moved, each with its local position from before the first
    /// move; TakeDown puts them back.
    /// </summary>
    private readonly System.Collections.Generic.List<(Transform box, Vector3 position)> _lifted = new();
    /// <summary>
    /// _slotRows starts at int.MaxValue so every slot counts as in view before the first layout;
    /// _revealed -1 means no slot has been scrolled into view yet.
    /// </summary>
    private int _slotRows = int.MaxValue, _revealed = -1;
    /// <summary>
    /// _tab -1 means the source has no tabs; _focus -1 means no card or control has focus.
    /// </summary>
    private int _tab = -1, _focus = -1;
    private string[] _tabs = Array.Empty<string>();
    /// <summary>
    /// -2 marks entries never built, so the first Refresh always resets tabs; -1 stays free as the
    /// no-tab value.
    /// </summary>
    private int _entriesTab = -2;
    private int _drag = -1;
    /// <summary>
    /// Stays at positive infinity when there is no info box, which callers read as no limit on the
    /// right.
    /// </summary>
    private float _listRight = float.PositiveInfinity;
    /// <summary>
    /// Panel state: focused and dragged control, plus scheme and control page offsets; replaced
    /// whole whenever the slot, settings or pick changes.
    /// </summary>
    private PickerPanelView _view = new() { Focus = -1, Drag = -1 };
    /// <summary>
    /// Panel hit boxes from the last Info call; _hitAreas holds one click area per index, made
    /// lazily and reused.
    /// </summary>
    private readonly System.Collections.Generic.List<PickerHit> _hits = new();
    private readonly System.Collections.Generic.List<(CM_Item item, RouteKey route)> _hitAreas = new();

    // The last click, for the close notice.
    private string _lastPress = "none";
    /// <summary>
    /// -1 means no press yet; TakeDown's notice then reports none.
    /// </summary>
    private int _lastPressFrame = -1;

    // What the source was last told is in view: slot, tab, first and last entry, first and last slot.
    private (int, int, int, int, int, int) _told = (-1, -1, 0, -1, 0, -1);

    /// <summary>
    /// Current is set before anything can throw, so Open's failure path can find and take down a
    /// half-built picker.
    /// </summary>
    private Picker(CM_PlayerLobbyBar bar, PickerSource source)
    {
        _bar = bar;
        Source = source;
        Current = this;
        _opening = true;
        // Missing window, card prefab or weapon info box prefab aborts the build with an exception
        // that Open logs.
        _window = bar.m_popupScrollWindow ?? throw new InvalidOperationException("the bar has no loadout pop-up window");
        _cardPrefab = bar.m_scrollWindowCardPrefab ?? throw new InvalidOperationException("the bar has no card prefab");
        var detailPrefab = bar.m_popupInfoBoxWeaponPrefab ?? throw new InvalidOperationException("the bar has no weapon info box prefab");
        // The window gets the picker's width but keeps the native pop-up height.
        var size = new Vector2(PickerWidth, CM_PlayerLobbyBar.POPUP_HEIGHT);
        _windowScale = _window.transform.localScale;
        _windowPosition = _window.transform.localPosition;
        // The first enabled slot, not 0.
        _slot = Math.Clamp(source.FirstSlot(), 0, Math.Max(0, source.SlotCount - 1));

        // The window's own detail part.
        _window.hasInfoBox = true;
        // Forces the window to carry the weapon-style info box at the native weapon width,
        // whatever pop-up it showed before.
        _window.m_infoBoxWidth = CM_PlayerLobbyBar.WEAPON_INFOBOX_WIDTH;
        _window.RespawnInfoBoxFromPrefab(detailPrefab);
        // Stale collected items are dropped before the picker adds its own.
        DropDeadItems(_window);
        ((RectTransformComp)_window).SetSize(size);
        ((RectTransformComp)_window).SetPosition(new Vector2(0f, NativeWindowY));

        // The column is a child of the window, so it moves and scales with it; it copies the
        // window's layer, as do the hit areas made under it.
        _column = new GameObject("ForgeUI.PickerSlots") { layer = _window.gameObject.layer };
        _column.transform.SetParent(_window.transform, false);
        _decoration = new GameObject("ForgeUI.ColumnDecoration") { layer = _column.layer };
        _decoration.transform.SetParent(_column.transform, false);

        // With _opening still true, this builds tabs, slot cards and entry cards but leaves
        // layout, DrawSlots and DrawFrame to the steps below, which run after ShowPopup.
        Refresh();
        bar.ShowPopup();

        // The column needs the slot cards Refresh made; its left edge then decides how Fit scales
        // the window.
        LayOutColumn(out var blockLeft);
        Fit(blockLeft);
        _window.UpdatePopupChildItems();

        // Runs after UpdatePopupChildItems so headers and the first entry card are measured where
        // the window placed them; Grid then works from the settled first card.
        SettleLayout();
        if (_grid) Grid();

        // Cleared before drawing so Refresh and the skins behave as for an open picker from here
        // on.
        _opening = false;
        DrawSlots();
        DrawRows();

        DrawFrame();
        Info();
        // Clips to the window after all skins have drawn, so new parts are included.
        PickerSkin.Clip(_window);
    }

    /// <summary>
    /// Makes sure the picker's Harmony patches are active before anything opens.
    /// </summary>
    internal static void Open(CM_PlayerLobbyBar bar, PickerSource source)
    {
        PatchGroups.Ensure(PatchGroup.Picker);
        // Each call takes a new id; if anything run by Close starts another Open, this call's id
        // is no longer the newest and it stops without building.
        var id = ++_openRequest;

        Close("reopen");
        if (id != _openRequest) return;

        try
        {
            // The constructor registers itself through Current, so the result needs no variable.
            new Picker(bar, source);
        }
        catch (Exception e)
        {
            Plugin.Error("ui-picker-could-not-be-opened", "The picker could not be opened: " + e);

            // Cleans up a half-built picker only when no newer Open has replaced it.
            if (id == _openRequest && Current != null) Close("open-failed");
        }
    }

    // Which event put the picker down is passed along for the close notice.
    internal static void Close(string via)
    {
        // HidePopup runs first with _closing set, then TakeDown with closing true, which runs even
        // if HidePopup threw.
        var open = Current;
        if (open == null) return;

        _closing = via;
        try { open._bar.HidePopup(); }
        catch (Exception e) { Plugin.Error("ui-hiding-picker-failed", "Hiding the picker failed: " + e); }
        finally { _closing = null; }

        open.TakeDown(closing: true, via: via);
    }

    /// <summary>
    /// Watch runs first; on the frame a picker was taken down the rest is skipped, so _lastClosed
    /// survives for Toggle and queued cards are destroyed on a later frame.
    /// </summary>
    internal static void Tick()
    {
        Current?.Watch();
        if (Time.frameCount == _closedFrame) return;

        _lastClosed = null;
        if (_sweep)
        {
            _sweep = false;
            IconSilhouette.Sweep();
        }

        // Cards already collected or destroyed are skipped; the list is emptied either way.
        foreach (var dying in Dying)
            if (dying != null && !dying.WasCollected) UnityEngine.Object.Destroy(dying);
        Dying.Clear();
    }

    /// <summary>
    /// Keeps the native window in its place while the picker owns it.
    /// </summary>
    internal static void Pin()
    {
        var open = Current;
        // Nothing to hold while no picker is open, once it is taken down, or while its constructor
        // still runs.
        if (open == null || open._disposed || open._opening) return;
        try { open.HoldStill(); }
        catch (Exception e) { Plugin.Error("ui-holding-picker-place-failed", "Holding the picker in place failed: " + e); }
    }

    /// <summary>
    /// A collected window is taken down without closing calls; a window hidden by something else
    /// goes through Close so the bar hides its pop-up too.
    /// </summary>
    private void Watch()
    {
        if (_disposed || _opening) return;
        if (_window == null || _window.WasCollected) { TakeDown(closing: false, via: "window-gone"); return; }
        if (!_window.gameObject.activeInHierarchy) { Close("window-hidden"); return; }

        // Input is only polled when there are controls to move or a panel drag in progress.
        if (_controls != null || _view.Drag >= 0) Adjust();
        WheelSlots();
        Cull();
    }

    /// <summary>
    /// Works in world y: the clip rect's bottom and top edges are transformed, and each entry skin
    /// hides what falls outside and reports whether it is shown and whether more lies beyond.
    /// </summary>
    private void Cull()
    {
        var clip = _window.m_clipRect;
        if (clip == null) return;

        var rect = clip.rect;
        // Both edges are taken at the rect's centre x and ordered afterwards, since the transform
        // may flip y.
        float low = clip.TransformPoint(new Vector3(rect.center.x, rect.yMin, 0f)).y;
        float high = clip.TransformPoint(new Vector3(rect.center.x, rect.yMax, 0f)).y;
        float bottom = Math.Min(low, high);
        float top = Math.Max(low, high);
        bool more = false;
        int first = int.MaxValue, last = -1;
        foreach (var (_, entry, skin, _) in _entryCards)
        {
            if (skin == null) continue;
            // more is true as soon as any skin reports cut-off content.
            more |= skin.Cull(bottom, top, out var shown);
            if (shown && entry >= 0)
            {
                first = Math.Min(first, entry);
                last = Math.Max(last, entry);
            }
        }

        // In control mode, or when no entry card is in view, the range sent is the empty pair 0
        // and -1.
        if (_controls != null || first > last) { first = 0; last = -1; }
        TellShown(first, last);

        if (more == _more) return;
        _more = more;
        _frame?.ShowMore(more);
    }

    /// <summary>
    /// Reports the slot, tab, visible entry range and visible slot range, but only when that tuple
    /// differs from the last one sent.
    /// </summary>
    private void TellShown(int first, int last)
    {
        // If every slot from _slotFirst on fits in the rows, the last slot is simply the final
        // one; otherwise it is the last row's slot. With 10 slots, _slotFirst 3 and 4 rows: 7
        // remaining is more than 4, so the last slot is 6.
        int lastSlot = _slotRows >= _slots.Count - _slotFirst ? _slots.Count - 1 : _slotFirst + _slotRows - 1;
        var told = (_slot, _tab, first, last, _slotFirst, lastSlot);
        if (told == _told) return;
        _told = told;
        try { Source.Shown(_slot, _tab, first, last, _slotFirst, lastSlot); }
        catch (Exception e) { Plugin.Error("ui-picker-source-failed-describe-cards", "Picker source " + Source.GetType().FullName + " failed on the cards in view: " + e); }
    }

    /// <summary>
    /// One thing per frame, in this order: a panel drag, then a row control drag, then arrow keys
    /// on the focused control. Releasing the button ends a drag and redraws once.
    /// </summary>
    private void Adjust()
    {
        try
        {
            if (_view.Drag >= 0)
            {
                if (Held()) FollowPanel();
                else
                {
                    _view.Drag = -1;
                    RedrawPanel();
                }
                return;
            }

            if (_controls == null) return;
            if (_drag >= 0)
            {
                if (Held()) Follow(_drag);
                else
                {
                    _drag = -1;
                    DrawControls();
                }
                return;
            }

            // Arrow keys only act on a focused control inside the current list.
            if (_focus < 0 || _focus >= _controls.Count) return;
            // Right counts +1 and left -1, so pressing both in one frame gives 0 and nothing
            // moves.
            int step = (Down(KeyCode.RightArrow, InputAction.MenuRight) ? 1 : 0) - (Down(KeyCode.LeftArrow, InputAction.MenuLeft) ? 1 : 0);
            if (step != 0 && _controls[_focus].Move(step)) DrawControls();
        }
        catch (Exception e) { Plugin.Error("ui-picker-control-failed", "A control of picker source " + Source.GetType().FullName + " failed: " + e); }
    }

    // The same gesture as the native sliders: the mouse button or the menu's click action held.
    private static bool Held() =>
        UnityEngine.Input.GetMouseButton(0) || (InputMapper.GetButton?.Invoke(InputAction.MenuClick, ForgeCore.Frame.Focus) ?? false);

    /// <summary>
    /// True only on the frame the key or mapped menu action goes down, so holding an arrow moves
    /// one step.
    /// </summary>
    private static bool Down(KeyCode key, InputAction action) =>
        UnityEngine.Input.GetKeyDown(key) || (InputMapper.GetButtonDown?.Invoke(action, ForgeCore.Frame.Focus) ?? false);

    /// <summary>
    /// A click on a control focuses it and applies the cursor position at once; the drag only
    /// continues in later frames if the control drags.
    /// </summary>
    private void Grab(int entry)
    {
        if (_controls == null || entry < 0 || entry >= _controls.Count) return;
        _focus = entry;
        _warning = null;
        // Controls that do not drag take this single press only.
        if (_controls[entry].Drags) _drag = entry;
        Follow(entry);
        DrawRows();
        Info();
    }

    /// <summary>
    /// Entry cards and controls share indices here, since control mode builds no clear card.
    /// </summary>
    private void Follow(int entry)
    {
        if (_controls == null || entry >= _controls.Count || entry >= _entryCards.Count) return;
        var skin = _entryCards[entry].skin;
        if (skin != null && Press(_controls[entry], skin.Space, skin.Active)) DrawControls();
    }

    /// <summary>
    /// The dragged control wins; otherwise the focused one gets the press.
    /// </summary>
    private void FollowPanel()
    {
        var panel = _panel;
        // Focus stands in when no drag is active, which is the case for a first press on a control
        // that does not drag.
        int control = _view.Drag >= 0 ? _view.Drag : _view.Focus;
        if (_detailSpace == null || panel == null || control < 0 || control >= panel.ControlCount) return;
        if (Press(panel.Control(control), _detailSpace, _dragTrack)) RedrawPanel();
    }

    // By the cursor's place along the track, in the track's own space.
    private static bool Press(UIControl control, Transform space, Rect track)
    {
        // With no loadout page or cursor, no press is applied.
        var page = CM_PageLoadout.Current;
        CM_Cursor cursor = page == null ? null : page.m_cursor;
        if (cursor == null) return false;

        float left = RectReads.XMin(track);
        float width = RectReads.Width(track);
        // A zero or negative track width would make the fraction undefined, so the press is
        // skipped.
        if (width <= 0f) return false;

        var local = space.InverseTransformPoint(cursor.transform.position);
        // Cursor x as a fraction along the track: track xMin 10, width 200, cursor local x 60
        // gives 0.25. A cursor off the track gives a value below 0 or above 1, passed on as is.
        return control.Press((local.x - left) / width);
    }

    /// <summary>
    /// Sizes the column plus the window as one block from blockLeft to the background's left edge
    /// plus PickerWidth, fitted by PickerFit into the native pop-up width centred on 0.
    /// </summary>
    private void Fit(float blockLeft)
    {
        Renderer background = _window.m_background;
        if (background is null) throw new InvalidOperationException("the pop-up window has no background");

        var window = _window.transform;
        // Only the background's left edge is taken, in window-local space.
        var (left, _, _, _) = LocalBounds(background.bounds, window);
        float right = left + PickerWidth;
        float width = CM_PlayerLobbyBar.POPUP_WIDTH;
        var pan = PanOffset(window.parent);
        // Fit returns the scale for the block and the x the window should take.
        var (scale, x) = PickerFit.Fit(blockLeft, right, -width / 2f, width / 2f);
        float y = window.localPosition.y;
        window.localScale = _windowScale * scale;
        // The pinned place is stored before the pan is taken off, so HoldStill can subtract
        // whatever pan applies later.
        _pinned = new Vector2(x, y);
        // Scale is always set from the captured native scale, so repeated fits do not compound.
        window.localPosition = new Vector3(x - pan.x, y - pan.y, window.localPosition.z);
    }

    /// <summary>
    /// A window without a parent is given no pan.
    /// </summary>
    private Vector3 PanOffset(Transform parent) =>
        parent == null ? Vector3.zero : PagePan.Offset(CM_PageLoadout.Current, _window.transform);

    /// <summary>
    /// Runs from Pin; reapplies the pinned place minus the page's current pan, and writes only when
    /// the window has moved.
    /// </summary>
    private void HoldStill()
    {
        if (_window == null || _window.WasCollected) return;

        var window = _window.transform;
        var pan = PanOffset(window.parent);
        var pinned = new Vector3(_pinned.x - pan.x, _pinned.y - pan.y, window.localPosition.z);
        // The comparison avoids touching the transform on frames where nothing moved it.
        if (window.localPosition != pinned) window.localPosition = pinned;
    }

    // Lifts the tab headers clear of the background's top edge and moves the list down below it.
    private void SettleLayout()
    {
        // Without a background there is no top edge to measure against, so nothing moves.
        var background = _window.m_background;
        float? top = background is null ? null : background.bounds.max.y;
        if (!top.HasValue) return;

        // TileGap and ListInset are local sizes; the window's world y scale turns them into world
        // distances for comparison with world bounds.
        float scale = _window.transform.lossyScale.y;
        var headers = _window.m_headers;
        float lift = 0f;
        if (headers != null)
        {
            foreach (var header in headers)
            {
                var box = header?.GetComponentInChildren<BoxCollider2D>(true);
                // Lift is the largest amount any header's collider bottom must rise to sit TileGap
                // above the background top: top 5.0, scaled gap 0.1 and collider bottom 4.8 give
                // 0.3.
                if (box != null) lift = Math.Max(lift, top.Value + TileGap * scale - WorldY(box, false));
            }
        }

        if (lift > 0f && headers != null)
        {
            foreach (var header in headers)
            {
                if (header == null) continue;
                var t = header.transform;
                // A header's position is recorded only the first time it moves, so TakeDown
                // restores its native place however often this runs.
                if (!_lifted.Exists(l => l.box.Pointer == t.Pointer)) _lifted.Add((t, t.localPosition));
                t.position += new Vector3(0f, lift, 0f);
            }
        }

        // Only the first entry card is checked; the whole content container moves together.
        var first = _entryCards.Count > 0 ? _entryCards[0].card.GetComponentInChildren<BoxCollider2D>(true) : null;
        // Overlap is how far the first card's top rises above the background top less the scaled
        // inset; none or negative means the list already sits low enough.
        float overlap = first == null ? 0f : WorldY(first, true) - (top.Value - ListInset * scale);
        if (overlap <= 0f) return;

        var content = _window.m_contentContainer.transform;
        // The same world shift, converted into the parent's space, is added to
        // m_originalContentPosition so that base position keeps step with the moved container.
        float shift = content.parent.InverseTransformVector(new Vector3(0f, -overlap, 0f)).y;
        content.position = content.position + new Vector3(0f, -overlap, 0f);
        var original = _window.m_originalContentPosition;
        original.y += shift;
        _window.m_originalContentPosition = original;
    }

    /// <summary>
    /// World y of a collider's top or bottom edge, from its offset plus or minus half its height in
    /// its own space.
    /// </summary>
    private static float WorldY(BoxCollider2D box, bool topEdge) =>
        box.transform.TransformPoint(new Vector3(0f, box.offset.y + (topEdge ? 1f : -1f) * box.size.y / 2f, 0f)).y;

    private static (float xMin, float xMax, float yMin, float yMax) LocalBounds(Bounds bounds, Transform t)
    {
        // Both corners go into the transform's space and are reordered, since a flipped or
        // mirrored transform can swap min and max.
        var min = t.InverseTransformPoint(bounds.min);
        var max = t.InverseTransformPoint(bounds.max);
        return (Math.Min(min.x, max.x), Math.Max(min.x, max.x), Math.Min(min.y, max.y), Math.Max(min.y, max.y));
    }

    /// <summary>
    /// Slot cards skip the weapon picker setup and start with all text cleared; the skin draws them
    /// later.
    /// </summary>
    private (CM_LobbyScrollItem card, PickerSlotSkin skin, RouteKey route) SlotButton(int slot)
    {
        var card = Card(_column.transform, "ForgeUI.Slot" + (slot + 1), weaponCard: false);
        var go = card.gameObject;
        // Instantiated prefabs can start inactive, so the card is switched on here.
        if (!go.activeSelf) go.SetActive(true);

        var box = card.m_collider ?? card.GetComponent<BoxCollider2D>();
        if (box == null) throw new InvalidOperationException("the card prefab has no click box");
        // An off click box is logged and switched on, since the slot could not be clicked
        // otherwise.
        if (!box.enabled)
        {
            Plugin.Error("ui-picker-slot-click-box-was-off", "A picker slot's click box was off when it was made; it was switched on.");
            box.enabled = true;
        }

        var texts = go.GetComponentsInChildren<TextMeshPro>(true);
        foreach (var text in texts) NativeUi.SetText(text, "");
        // A slot click records the press for the close notice, tells the source, then chooses the
        // slot.
        var route = Input.Route(card, () =>
        {
            Pressed("slot " + (slot + 1));
            Clicked(PickerClick.Slot);
            ChooseSlot(slot);
        }, null);
        // Registered as a non-content item, so the window handles it but does not scroll it with
        // the list.
        _window.AddNonContentItem(card);
        return (card, PickerSlotSkin.On(card, card.m_nameText ?? (texts.Length > 0 ? texts[0] : null)), route);
    }

    // The slot column sits left of the window's background, with scroll strips when the slots do not fit.
    private void LayOutColumn(out float columnLeft)
    {
        // Everything is computed in window-local units from the background's world bounds.
        var background = _window.m_background ?? throw new InvalidOperationException("the pop-up window has no background");
        var window = _window.transform;
        var (left, _, bottom, top) = LocalBounds(background.bounds, window);
        float height = top - bottom;

        var clothes = _bar.m_clothesButton;
        // The native clothes button's box sets the tile's minimum height and centre; without it a
        // fixed 450 by 55 box centred on the origin is used.
        var native = clothes != null && !clothes.WasCollected ? ItemRect(clothes) : new Rect(-225f, -27.5f, 450f, 55f);
        int count = Math.Max(1, _slots.Count);
        float room = height - TitleHeight - ColumnPadding;
        // Tile height splits the room evenly, clamped between the native height and MaxTile.
        // Background height 700 gives room 634; with 4 slots, (634 - 30) / 4 is 151, capped to
        // 140, and 4 × 140 + 30 = 590 fits.
        float tile = Math.Clamp((room - (count - 1) * TileGap) / count, native.height, MaxTile);
        bool fits = count * tile + (count - 1) * TileGap <= room;
        // When the slots do not fit, both scroll strips are taken out of the room.
        float shown = fits ? room : room - 2f * ScrollStrip;
        // Rows that fit in what is left: 12 slots at native height 55 need 770, more than 634, so
        // the rows are (586 + 10) / (55 + 10), which truncates to 9.
        _slotRows = fits ? count : Math.Max(1, (int)((shown + TileGap) / (tile + TileGap)));
        // _tile stays in card-local space, centred where the native button's box is, so each
        // card's collider can be moved onto it.
        _tile = new Rect(native.center.x - TileWidth / 2f, native.center.y - tile / 2f, TileWidth, tile);

        float width = TileWidth + 2f * ColumnPadding;
        // The column ends Gap left of the background and is TileWidth plus padding on both sides
        // wide; its left edge is handed to Fit.
        float right = left - Gap;
        float columnX = right - width;
        columnLeft = columnX;
        _columnBox = Rect.MinMaxRect(columnX, bottom, right, top);
        // Without scrolling, the first tile starts right under the title; with scrolling, under
        // the up strip.
        _tilesTop = top - TitleHeight - (fits ? 0f : ScrollStrip);
        _upStrip = fits ? default : Rect.MinMaxRect(columnX + ColumnPadding, _tilesTop, right - ColumnPadding, _tilesTop + ScrollStrip);
        float tilesBottom = _tilesTop - _slotRows * tile - (_slotRows - 1) * TileGap;
        _downStrip = fits ? default : Rect.MinMaxRect(columnX + ColumnPadding, tilesBottom - ScrollStrip, right - ColumnPadding, tilesBottom);

        var content = _window.m_contentContainer != null ? _window.m_contentContainer.transform : window;
        // The column is set at the content container's depth, so slot cards share the list's z.
        float depth = window.InverseTransformPoint(content.position).z;
        _column.transform.localRotation = Quaternion.identity;
        _column.transform.localScale = Vector3.one;
        _column.transform.localPosition = new Vector3(0f, 0f, depth);

        // A click area the size of the column, made once with an empty action and repositioned on
        // every layout.
        if (_columnHitArea == null)
            _columnHitArea = HitArea(_column.transform, "ForgeUI.ColumnHitArea", () => { }, out _columnRoute);
        _columnHitArea.transform.localPosition = new Vector3((columnX + right) / 2f, (bottom + top) / 2f, 1f);
        _columnHitArea.m_collider.size = new Vector2(width, height);

        // Column and frame skins are made once, using the first slot card's text for their font.
        if (_columnSkin == null)
        {
            var font = _slots.Count > 0 ? _slots[0].card.GetComponentInChildren<TextMeshPro>(true) : null;
            _columnSkin = new PickerColumnSkin(_decoration.transform, background, font);
            _frame = new PickerFrameSkin(_decoration.transform, background, font);
        }

        foreach (var (card, _, _) in _slots)
        {
            card.transform.localRotation = Quaternion.identity;
            card.transform.localScale = Vector3.one;
            var box = card.m_collider ?? card.GetComponent<BoxCollider2D>();
            if (box == null) continue;
            // Each slot's collider is moved onto the tile, so the card's click box matches what is
            // drawn.
            box.offset = _tile.center;
            box.size = new Vector2(_tile.width, _tile.height);
        }

        if (_scrollUp is null)
            _scrollUp = HitArea(_column.transform, "ForgeUI.SlotsUp", () => ScrollSlots(-1), out _scrollUpRoute);
        if (_scrollDown is null)
            _scrollDown = HitArea(_column.transform, "ForgeUI.SlotsDown", () => ScrollSlots(1), out _scrollDownRoute);
        // Scroll strips exist in both cases but are active and placed only when the slots do not
        // all fit.
        NativeUi.SetActive(_scrollUp, !fits);
        NativeUi.SetActive(_scrollDown, !fits);
        if (!fits)
        {
            Place(_scrollUp, _upStrip, 0f);
            Place(_scrollDown, _downStrip, 0f);
        }

        // Cleared so the next DrawSlots scrolls the selected slot into view under the new row
        // count.
        _revealed = -1;
        PlaceSlots();
    }

    /// <summary>
    /// Moves the column by whole rows; a step that clamps to the same first slot does nothing.
    /// </summary>
    private void ScrollSlots(int steps)
    {
        if (_disposed) return;
        // The first shown slot may range from 0 to slot count minus rows: 10 slots in 4 rows gives
        // 0 to 6.
        int first = Math.Clamp(_slotFirst + steps, 0, Math.Max(0, _slots.Count - _slotRows));
        if (first == _slotFirst) return;
        _slotFirst = first;
        PlaceSlots();
    }

    /// <summary>
    /// Cards outside the shown rows are deactivated; each shown card is placed by row under
    /// _tilesTop.
    /// </summary>
    private void PlaceSlots()
    {
        // Clamped again, since the row count or slot count may have changed since the last scroll.
        _slotFirst = Math.Clamp(_slotFirst, 0, Math.Max(0, _slots.Count - _slotRows));
        // Shifts the cards so the tile centre lands on the column's centre x.
        float x = _columnBox.center.x - _tile.center.x;
        for (int i = 0; i < _slots.Count; i++)
        {
            var card = _slots[i].card;
            if (card == null || card.WasCollected) continue;

            int row = i - _slotFirst;
            bool shown = row >= 0 && row < _slotRows;
            NativeUi.SetActive(card, shown);
            if (!shown) continue;

            // Tile centre y for a row: _tilesTop 300, tile height 55, gap 10 and row 2 give 300 -
            // 130 - 27.5 = 142.5; the tile's own centre y is then taken off, since the collider
            // sits at that offset inside the card.
            float y = _tilesTop - row * (_tile.height + TileGap) - _tile.height / 2f;
            card.transform.localPosition = new Vector3(x, y - _tile.center.y, 0f);
        }

        // The column skin is told whether slots lie above or below the visible rows.
        _columnSkin?.Draw(_columnBox, Source.SlotsHeader, _upStrip, _downStrip, _slotFirst > 0, _slotFirst + _slotRows < _slots.Count);
    }

    /// <summary>
    /// Wheel scrolling applies only when slots outnumber the rows and the cursor is over the
    /// column.
    /// </summary>
    private void WheelSlots()
    {
        // With every slot in view there is nothing to scroll.
        if (_slotRows >= _slots.Count) return;
        float wheel = UnityEngine.Input.mouseScrollDelta.y;
        if (wheel == 0f) return;

        var page = CM_PageLoadout.Current;
        CM_Cursor cursor = page == null ? null : page.m_cursor;
        if (cursor == null) return;

        // The cursor goes into window-local space to match _columnBox.
        var local = _window.transform.InverseTransformPoint(cursor.transform.position);
        if (_columnBox.Contains(new Vector2(local.x, local.y))) ScrollSlots(wheel > 0f ? -1 : 1);
    }

    /// <summary>
    /// Scrolls the least amount that brings the selected slot into view, once per slot change.
    /// </summary>
    private void RevealSlot()
    {
        if (_slot == _revealed || _slot < 0) return;
        _revealed = _slot;
        // A slot above the view becomes the first row; one below becomes the last row: first 0, 4
        // rows and slot 6 give first 3.
        if (_slot < _slotFirst) _slotFirst = _slot;
        else if (_slot >= _slotFirst + _slotRows) _slotFirst = _slot - _slotRows + 1;
        else return;
        PlaceSlots();
    }

    /// <summary>
    /// A bare click area: a new object with its own item and box collider on the popup layer, sized
    /// later by Place.
    /// </summary>
    private CM_Item HitArea(Transform parent, string name, Action click, out RouteKey route)
    {
        var go = new GameObject(name) { layer = _column.layer };
        go.transform.SetParent(parent, false);
        var item = go.AddComponent<CM_Item>();
        item.m_collider = go.AddComponent<BoxCollider2D>();
        ((RectTransformComp)item).Setup();
        item.m_onBtnPress = new UnityEngine.Events.UnityEvent();
        // The returned route must be unrouted in TakeDown.
        route = Input.Route(item, click, null);
        ((RectTransformComp)item).ForcePopupLayer(true, null);
        // Registered with the window as a non-content item, so TakeDown removes it from that list.
        _window.AddNonContentItem(item);
        return item;
    }

    /// <summary>
    /// The collider is centred on the object, so the object's position is the box's centre.
    /// </summary>
    private static void Place(CM_Item item, Rect box, float z)
    {
        item.transform.localPosition = new Vector3(box.center.x, box.center.y, z);
        item.m_collider.offset = Vector2.zero;
        item.m_collider.size = box.size;
    }

    /// <summary>
    /// The item's click box as a rectangle in its own local space, with the same fixed fallback as
    /// LayOutColumn.
    /// </summary>
    private static Rect ItemRect(CM_Item item)
    {
        var box = item.m_collider ?? item.GetComponent<BoxCollider2D>();
        if (box == null) return new Rect(-225f, -27.5f, 450f, 55f);
        return new Rect(box.offset - box.size / 2f, box.size);
    }

    /// <summary>
    /// Before LayOutColumn has set a tile, nothing is drawn.
    /// </summary>
    private void DrawSlots()
    {
        if (_tile.width <= 0f) return;
        RevealSlot();
        // Numbered slots show 1-based numbers; 0 is passed when the source turns numbering off.
        bool numbered = Source.NumberSlots;
        for (int i = 0; i < _slots.Count; i++)
            _slots[i].skin?.Draw(_tile, Source.SlotCard(i, i == _slot), numbered ? i + 1 : 0, i == _slot);
    }

    /// <summary>
    /// Draws the title bar, gear and footer around the background, then places click areas on the
    /// title and gear boxes the frame returns.
    /// </summary>
    private void DrawFrame()
    {
        var background = _window.m_background;
        if (_frame == null || background == null) return;

        var (left, right, bottom, top) = LocalBounds(background.bounds, _window.transform);
        // A title is shown only with exactly one tab; several tabs appear as headers instead.
        string title = _tabs.Length == 1 ? _tabs[0] : "";
        var titleBox = Rect.MinMaxRect(left, top + 4f, right - CloseRoom, top + 4f + TitleBar);
        float listRight = ListRight();
        // The footer stops where the list stops short of the info box, converted from world x to
        // window-local x.
        float footRight = float.IsInfinity(listRight) ? right : _window.transform.InverseTransformPoint(new Vector3(listRight, 0f, 0f)).x;
        var foot = Rect.MinMaxRect(left, bottom - 2f, footRight, bottom + 26f);
        // The gear is offered only when the source has settings and a title is shown.
        var gearBox = _frame.Draw(titleBox, title, Source.Settings != null && title.Length > 0, _settings, foot);

        if (title.Length > 0)
        {
            if (_titleBar is null) _titleBar = HitArea(_column.transform, "ForgeUI.TitleBar", () => { }, out _barRoute);
            NativeUi.SetActive(_titleBar, true);
            Place(_titleBar, titleBox, 1f);
        }
        else if (_titleBar != null) NativeUi.SetActive(_titleBar, false);

        // A zero-width gear box from the frame means no gear, so its click area is hidden.
        if (gearBox.width > 0f)
        {
            if (_gear is null) _gear = HitArea(_column.transform, "ForgeUI.Gear", ToggleSettings, out _gearRoute);
            NativeUi.SetActive(_gear, true);
            Place(_gear, gearBox, -1f);
        }
        else if (_gear != null) NativeUi.SetActive(_gear, false);
    }

    /// <summary>
    /// Opening or closing settings drops panel focus, drag and paging, then redraws frame and info.
    /// </summary>
    private void ToggleSettings()
    {
        if (_disposed) return;
        _settings = !_settings;
        _view = new() { Focus = -1, Drag = -1 };
        _warning = null;
        DrawFrame();
        Info();
    }

    /// <summary>
    /// Tabs become window headers only when there are two or more.
    /// </summary>
    private void Tabs()
    {
        _window.ResetHeaders();
        if (_tabs.Length < 2) return;
        for (int i = 0; i < _tabs.Length; i++)
        {
            // Each header needs its own copy of the index, since the for loop's variable is shared
            // by every lambda.
            int index = i;
            _window.AddHeader(RichText.Plain(_tabs[i]), i, (Il2CppSystem.Action<int>)new Action<int>(_ => SelectTab(index)));
        }
    }

    /// <summary>
    /// An index outside the clamped tab count only refreshes, leaving the current tab as it is.
    /// </summary>
    private void SelectTab(int tab)
    {
        if (_disposed) return;
        Pressed("tab " + tab);
        try
        {
            // The source's tab count is clamped to MaxTabs the same way Refresh does.
            if (tab < 0 || tab >= Math.Min(Source.Tabs.Count, MaxTabs))
            {
                Refresh();
                return;
            }

            _tab = tab;
            _focus = -1;
            _warning = null;
            Refresh();
        }
        catch (Exception e) { Plugin.Error("ui-switching-picker-tab-failed", "Switching the picker to tab " + tab + " failed: " + e); }
    }

    /// <summary>
    /// Every card comes from the bar's card prefab, with its localization stripped, its info popup
    /// off, a fresh press event and the popup layer forced.
    /// </summary>
    private CM_LobbyScrollItem Card(Transform parent, string name, bool weaponCard = true)
    {
        var go = UnityEngine.Object.Instantiate(_cardPrefab, parent);
        go.name = name;
        NativeUi.StripLocalization(go);
        var card = go.GetComponent<CM_LobbyScrollItem>() ?? throw new InvalidOperationException("the card prefab has no CM_LobbyScrollItem");
        var slotItem = card.TryCast<CM_InventorySlotItem>();
        // Only entry cards get the weapon picker setup, and only when the prefab's item is an
        // inventory slot item.
        if (weaponCard && slotItem != null) slotItem.SetupAsWeaponPicker();
        // The native info popup is switched off; the picker draws its own detail instead.
        card.m_useInfoPopup = false;
        if (card.m_infoPopup != null) card.m_infoPopup.gameObject.SetActive(false);
        card.m_onBtnPress = new UnityEngine.Events.UnityEvent();
        ((RectTransformComp)card).ForcePopupLayer(true, null);
        return card;
    }

    /// <summary>
    /// Wraps each card's native pointer as the window's content interface.
    /// </summary>
    private static Il2CppSystem.Collections.Generic.List<iScrollWindowContent> Content(IEnumerable<CM_LobbyScrollItem> cards)
    {
        var list = new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();
        foreach (var card in cards) list.Add(new iScrollWindowContent(card.Pointer));
        return list;
    }

    /// <summary>
    /// Replaces every entry card: old ones are released first, then the clear card (entry -1) and
    /// one card per entry or control are made.
    /// </summary>
    private void BuildEntries(int count, bool hasClear)
    {
        foreach (var (card, _, _, route) in _entryCards) Release(card, route);
        _entryCards.Clear();

        // The clear card goes first so it sits at the top of the list.
        if (hasClear) AddEntry(-1, "ForgeUI.Clear");
        for (int i = 0; i < count; i++) AddEntry(i, "ForgeUI.Entry" + i);

        _entriesTab = _tab;
        _hasClear = hasClear;
        // Cleared so Grid measures pitch and cell span from the new cards.
        _pitch = 0f;
        _window.SetContentItems(Content(_entryCards.Select(e => e.card)), ContentPadding);
    }

    /// <summary>
    /// A click on an entry card grabs a control in control mode, otherwise picks the entry; hover
    /// feeds focus.
    /// </summary>
    private void AddEntry(int entry, string name)
    {
        var card = Card(_window.transform, name);
        // The handler reads _controls at click time, so the mode current when clicked decides.
        var route = Input.Route(card, () =>
        {
            Pressed("card " + entry);
            Clicked(PickerClick.Entry);
            if (_controls != null) Grab(entry);
            else Pick(entry);
        }, inside => Hover(entry, inside));
        _entryCards.Add((card, entry, PickerRowSkin.On(card), route));
    }

    private int Focus => _focus;

    /// <summary>
    /// Hover moves focus to the card under the cursor; leaving a card clears focus only in grid
    /// mode and only for the focused card.
    /// </summary>
    private void Hover(int entry, bool inside)
    {
        // Hover is ignored while a control is being dragged.
        if (_disposed || _drag >= 0) return;
        // In list mode, leaving a card keeps its focus until another card is entered.
        if (!inside && (!_grid || _focus != entry)) return;
        if (inside && _focus == entry) return;

        _focus = inside ? entry : -1;
        _warning = null;
        try
        {
            DrawRows();
            Info();
        }
        catch (Exception e) { Plugin.Error("ui-picker-source-failed-describe-cards", "Picker source " + Source.GetType().FullName + " failed to describe its cards: " + e); }
    }

    /// <summary>
    /// The route is always unrouted; a live card is hidden and queued for Tick to destroy on a
    /// later frame.
    /// </summary>
    private static void Release(CM_LobbyScrollItem card, RouteKey route)
    {
        Input.Unroute(route);
        if (card == null || card.WasCollected) return;
        card.gameObject.SetActive(false);
        // Destruction waits for Tick, which skips the frame a picker closed.
        Dying.Add(card.gameObject);
    }

    /// <summary>
    /// Removes entries whose native objects are gone from both of the window's item lists.
    /// </summary>
    private static void DropDeadItems(CM_ScrollWindow window)
    {
        var content = window.m_contentItems;
        if (content != null)
        {
            // Walks backwards so RemoveAt does not shift entries still to be checked.
            for (int i = content.Count - 1; i >= 0; i--)
            {
                var item = content[i]?.TryCast<UnityEngine.Object>();
                if (item == null || item.WasCollected) content.RemoveAt(i);
            }
        }

        var others = window.m_nonContentItems;
        if (others != null)
        {
            for (int i = others.Count - 1; i >= 0; i--)
                if (others[i] == null || others[i].WasCollected) others.RemoveAt(i);
        }
    }

    /// <summary>
    /// The last press and its frame, reported in TakeDown's notice.
    /// </summary>
    private void Pressed(string what)
    {
        _lastPress = what;
        _lastPressFrame = Time.frameCount;
    }

    /// <summary>
    /// Source failures are logged, so a throwing source never stops the click handler.
    /// </summary>
    private void Clicked(PickerClick click)
    {
        if (_disposed) return;
        try { Source.Clicked(click); }
        catch (Exception e) { Plugin.Error("ui-picker-source-failed-click", "Picker source " + Source.GetType().FullName + " failed on a " + click + " click: " + e); }
    }

    /// <summary>
    /// Chooses a slot, closes settings and refreshes; a press past the source's slot count is
    /// logged and only refreshes.
    /// </summary>
    private void ChooseSlot(int slot)
    {
        if (_disposed) return;
        // The column may briefly show more slots than the source now has, until the Refresh
        // rebuilds it.
        if (slot < 0 || slot >= Source.SlotCount)
        {
            Plugin.Error("ui-picker-slot-press-out-of-range", "Picker source " + Source.GetType().FullName + " has fewer slots than the column showed; a slot press was dropped and the column rebuilt.");
            Refresh();
            return;
        }

        // Panel state is kept when the same slot is clicked again.
        if (slot != _slot) _view = new() { Focus = -1, Drag = -1 };
        _slot = slot;
        _focus = -1;
        _warning = null;
        CloseSettings();
        Refresh();
    }

    /// <summary>
    /// Checks that the slot, tab and entry are still valid before asking the source to pick; stale
    /// indices only refresh.
    /// </summary>
    private void Pick(int entry)
    {
        if (_disposed) return;

        string warning;
        try
        {
            // Entry -1 is valid only when the source has a clear card, and other entries must be
            // within the current tab's list.
            if (_slot < 0 || _slot >= Source.SlotCount || _tab < 0 || _tab >= Math.Min(Source.Tabs.Count, MaxTabs) || entry < -1
                || (entry == -1 ? Source.ClearCard == null : entry >= Source.Entries(_slot, _tab).Count))
            {
                Refresh();
                return;
            }

            // A null warning means the pick went through.
            warning = Source.Pick(_slot, _tab, entry);
        }
        catch (Exception e)
        {
            Plugin.Error("ui-picker-source-failed-pick", "Picker source " + Source.GetType().FullName + " failed to pick: " + e);
            // On a throwing source, focus, warning and slot are left as they were and no refresh
            // runs.
            return;
        }

        _focus = entry;
        _warning = warning;
        // Only a pick without warning lets the source move on to another slot.
        if (warning == null) _slot = Source.SlotAfterPick(_slot);
        _view = new() { Focus = -1, Drag = -1 };
        CloseSettings();
        Refresh();
    }

    private void CloseSettings()
    {
        if (!_settings) return;
        _settings = false;
        DrawFrame();
    }

    /// <summary>
    /// Handles a click on one of the panel's hit boxes; an index from a previous layout past the
    /// current hits is ignored.
    /// </summary>
    private void PanelPress(int i)
    {
        if (_disposed || i < 0 || i >= _hits.Count || _panel == null) return;

        var hit = _hits[i];
        Pressed("panel " + hit.Kind + " " + hit.Index);
        try
        {
            switch (hit.Kind)
            {
                case PickerHitKind.Scheme:
                    Clicked(PickerClick.Entry);
                    // With settings open no scheme is picked and the warning is cleared; the
                    // Refresh that follows also redraws info.
                    _warning = _settings ? null : Source.PickScheme(_slot, hit.Index);
                    _view.Focus = -1;
                    Refresh();
                    return;
                case PickerHitKind.SchemePage:
                    // Page hits carry a step in Index that is added to the page offset.
                    _view.SchemePage += hit.Index;
                    break;
                case PickerHitKind.ControlPage:
                    _view.ControlPage += hit.Index;
                    _view.Focus = -1;
                    break;
                case PickerHitKind.Control:
                    Clicked(PickerClick.Entry);
                    // A control index past the panel's count is dropped without redrawing.
                    if (hit.Index >= _panel.ControlCount) return;
                    _view.Focus = hit.Index;
                    if (_panel.Control(hit.Index).Drags) _view.Drag = hit.Index;
                    // The hit's active rectangle is kept as the drag track so later frames can
                    // follow the cursor along it.
                    _dragTrack = hit.Active;
                    FollowPanel();
                    break;
            }

            Info();
        }
        catch (Exception e) { Plugin.Error("ui-picker-source-failed-pick", "Picker source " + Source.GetType().FullName + " failed to pick: " + e); }
    }

    /// <summary>
    /// Re-reads the source and rebuilds only what changed: tabs when their names differ, slot cards
    /// when their count differs, entry cards when the tab, clear card or card count differs. Source
    /// failures are logged.
    /// </summary>
    internal void Refresh()
    {
        if (_disposed) return;
        try
        {
            var tabs = Source.Tabs.Take(MaxTabs).ToArray();
            // The first call always resets, because _entriesTab starts at -2.
            bool reset = _entriesTab == -2 || !_tabs.SequenceEqual(tabs);
            if (reset)
            {
                _tabs = tabs;
                // A tab change goes back to the first tab, or -1 when the source has none.
                _tab = tabs.Length == 0 ? -1 : 0;
                _focus = -1;
                _warning = null;
                Tabs();
            }

            int slots = Math.Max(0, Source.SlotCount);
            // The slot is clamped to the current count: 3 slots and slot 5 give 2; no slots give
            // -1.
            int slot = slots == 0 ? -1 : Math.Clamp(_slot, 0, slots - 1);
            if (slot != _slot) { _slot = slot; _focus = -1; _warning = null; }

            // Slot cards are rebuilt only when the count changes; same-count changes are drawn
            // onto the existing cards.
            bool slotsReset = _slots.Count != slots;
            if (slotsReset)
            {
                var dead = _window.m_nonContentItems;
                foreach (var (card, _, route) in _slots)
                {
                    // Old slot cards are taken out of the window's non-content list before
                    // release.
                    if (dead != null && card != null && !card.WasCollected) dead.Remove(card);
                    Release(card, route);
                }
                _slots.Clear();
                for (int i = 0; i < slots; i++) _slots.Add(SlotButton(i));
            }

            // A source that gives controls for this slot and tab switches the list to control
            // rows.
            _controls = _tab >= 0 && slot >= 0 ? Source.Controls(slot, _tab) : null;
            _grid = _controls == null && Source.Layout == PickerLayout.Grid;
            var entries = _tab >= 0 && _controls == null ? Source.Entries(slot, _tab) : Array.Empty<PickerCard>();
            // No clear card without a tab or in control mode.
            var clear = _tab < 0 || _controls != null ? null : Source.ClearCard;

            int cards = _controls?.Count ?? entries.Count;
            // The count includes the clear card, so adding or removing a source entry rebuilds the
            // list.
            bool entriesReset = reset || _entriesTab != _tab || _hasClear != (clear != null)
                || _entryCards.Count != cards + (clear != null ? 1 : 0);
            if (entriesReset)
            {
                _focus = -1;
                _drag = -1;
                BuildEntries(cards, clear != null);
            }

            // Focus is dropped when it no longer points at a card in the current list.
            if (_slot < 0 || _tab < 0 || _focus < -1 || _focus >= cards) _focus = -1;
            if (_drag >= cards) _drag = -1;
            string slotsHeader = Source.SlotsHeader;

            // After opening, a new slot count or slots header relays the column and refits the
            // window.
            if (!_opening && (slotsReset || _slotsHeader != slotsHeader))
            {
                // Fit reads y from the current local position, so the window goes back to its
                // native scale and y first.
                _window.transform.localScale = _windowScale;
                _window.transform.localPosition = new Vector3(0f, NativeWindowY, _windowPosition.z);
                LayOutColumn(out var blockLeft);
                Fit(blockLeft);
                PickerSkin.Clip(_window);
            }
            _slotsHeader = slotsHeader;

            if (!_opening) DrawSlots();
            // Rows are drawn before UpdatePopupChildItems and SettleLayout, which then measure the
            // drawn cards.
            if (_controls != null) DrawRows(); else DrawRows(entries, clear);
            // Header selection, child layout and settling are redone only when tabs, slots or
            // entries were rebuilt.
            if (reset || entriesReset || slotsReset)
            {
                if (_tab >= 0 && _tabs.Length > 1) _window.SelectHeader(_tab);
                _window.UpdatePopupChildItems();

                // Lifts headers and lowers the list again for the rebuilt cards.
                SettleLayout();

                // Grid moves cards after settling, so its rows are drawn a second time into their
                // new boxes.
                if (_grid && _controls == null)
                {
                    Grid();
                    DrawRows(entries, clear);
                }
            }

            // The tab skin gets an empty list for a single tab, since DrawFrame shows that tab as
            // a title.
            _tabSkin.Draw(_window, _tabs.Length > 1 ? _tabs : Array.Empty<string>(), _tab);
            if (!_opening) DrawFrame();
            Info();
        }
        catch (Exception e) { Plugin.Error("ui-picker-source-failed-describe-cards", "Picker source " + Source.GetType().FullName + " failed to describe its cards: " + e); }
    }

    /// <summary>
    /// Draws the current list: entry cards from the source, or control rows with a fresh right
    /// limit.
    /// </summary>
    private void DrawRows()
    {
        if (_controls == null) { DrawRows(_tab < 0 ? Array.Empty<PickerCard>() : Source.Entries(_slot, _tab), _tab < 0 ? null : Source.ClearCard); return; }

        _listRight = ListRight();
        DrawControls();
    }

    /// <summary>
    /// Draws each control row with its focus and drag state; the clear card (entry -1) and rows
    /// past the controls are skipped.
    /// </summary>
    private void DrawControls()
    {
        bool grew = false;
        float listRight = _listRight;
        foreach (var (_, entry, skin, _) in _entryCards)
        {
            // _controls is not checked for null here, so callers call this only in control mode.
            if (skin == null || entry < 0 || entry >= _controls.Count) continue;
            skin.DrawControl(_controls[entry], entry == _focus, entry == _drag, listRight);
            grew |= skin.Grew;
        }

        // A row that grew is clipped again to the window.
        if (grew) PickerSkin.Clip(_window);
    }

    /// <summary>
    /// Draws entry cards from the given list; entry -1 takes the clear card, and cards with no data
    /// are skipped.
    /// </summary>
    private void DrawRows(IReadOnlyList<PickerCard> entries, PickerCard clear)
    {
        bool grew = false;
        float listRight = ListRight();
        foreach (var (_, entry, skin, _) in _entryCards)
        {
            if (skin == null) continue;
            // Entry cards past the list are skipped.
            var card = entry < 0 ? clear : entry < entries.Count ? entries[entry] : null;
            if (card == null) continue;

            // Grid cards are drawn without the list's right limit, since Grid already narrowed
            // their boxes.
            if (_grid) skin.DrawCard(card, entry == _focus);
            else skin.Draw(card, entry == _focus, listRight);
            grew |= skin.Grew;
        }

        if (grew) PickerSkin.Clip(_window);
    }

    // Two cards to a cell: each odd card moves onto the even card before it and takes the right half.
    private void Grid()
    {
        // Nothing to pair when the list is empty.
        if (_entryCards.Count == 0) return;

        var first = _entryCards[0].card.transform;
        // Pitch, row box and cell span are measured once per set of cards, from their native
        // places before any move.
        if (_pitch <= 0f)
        {
            _rowBox = PickerSkin.Box(_entryCards[0].card, new Rect(-400f, -60f, 800f, 120f));
            // Pitch is the second card's offset from the first in the first card's local space, or
            // 0 with a single card.
            _pitch = _entryCards.Count > 1 ? Math.Abs(first.InverseTransformPoint(_entryCards[1].card.transform.position).y) : 0f;
            // A pitch below the row height is replaced by 1.08 × the height.
            if (_pitch < _rowBox.height) _pitch = _rowBox.height * 1.08f;
            // Cell span is the scroll range from the first card's start to the second card's end,
            // so one cell covers two rows.
            _cellSpan = _entryCards.Count > 1 ? _entryCards[1].card.PosYStartEnd.y - _entryCards[0].card.PosYStartEnd.x : 0f;
        }

        float listRight = ListRight();
        // The right edge stops at the list limit, converted into the first card's local space.
        float right = float.IsInfinity(listRight)
            ? _rowBox.xMax
            : Math.Min(_rowBox.xMax, first.InverseTransformPoint(new Vector3(listRight, first.position.y, first.position.z)).x);
        float left = _rowBox.xMin;
        float top = _rowBox.yMax;
        // Each cell is one pitch plus one row tall: row height 120 and pitch 130 give a 250-unit
        // box.
        float bottom = top - (_pitch + _rowBox.height);
        float middle = (left + right) / 2f;
        var leftBox = Rect.MinMaxRect(left, bottom, middle - GridGap / 2f, top);
        var rightBox = Rect.MinMaxRect(middle + GridGap / 2f, bottom, right, top);

        // Cards are paired as 0 and 1, 2 and 3, and so on; an odd last card gets the left half
        // alone.
        for (int i = 0; i < _entryCards.Count; i += 2)
        {
            var leftCard = _entryCards[i].card;
            SetBox(leftCard, leftBox);
            var cell = Cell(leftCard);
            leftCard.PosYStartEnd = cell;
            if (i + 1 >= _entryCards.Count) break;

            var rightCard = _entryCards[i + 1].card;
            // The right card takes the left card's world position, so the pair share a cell.
            rightCard.transform.position = leftCard.transform.position;
            SetBox(rightCard, rightBox);
            // Both cards of a pair share one scroll range, so the window shows and hides them
            // together.
            rightCard.PosYStartEnd = cell;
        }

        // Lets the window recompute which cards are in view after the move.
        _window.UpdateContentItemVisibility();
    }

    /// <summary>
    /// A cell starts at the left card's start and spans _cellSpan: start 0 and span 250 give 0 to
    /// 250. With no span measured, the card's own range is kept.
    /// </summary>
    private Vector2 Cell(CM_LobbyScrollItem left)
    {
        float start = left.PosYStartEnd.x;
        // A zero span comes from a list with one card.
        return _cellSpan != 0f ? new Vector2(start, start + _cellSpan) : left.PosYStartEnd;
    }

    /// <summary>
    /// Fits the item's collider to a box given in the item's local space, converting the corners
    /// into the collider's own transform.
    /// </summary>
    private static void SetBox(Component item, Rect box)
    {
        var collider = item.GetComponent<BoxCollider2D>() ?? item.GetComponentInChildren<BoxCollider2D>(true);
        if (collider == null) return;

        var space = collider.transform;
        // Both corners go through world space, since the collider may sit on a child with its own
        // transform.
        var min = space.InverseTransformPoint(item.transform.TransformPoint(new Vector3(box.xMin, box.yMin, 0f)));
        var max = space.InverseTransformPoint(item.transform.TransformPoint(new Vector3(box.xMax, box.yMax, 0f)));
        collider.offset = new Vector2((min.x + max.x) / 2f, (min.y + max.y) / 2f);
        collider.size = new Vector2(Math.Abs(max.x - min.x), Math.Abs(max.y - min.y));
    }

    // The world x where the list has to stop short of the info box.
    private float ListRight()
    {
        var box = _window.InfoBox?.m_collider;
        if (box == null || box.WasCollected) return float.PositiveInfinity;
        // Left edge of the info box collider in world x, taken at its offset y, less ListGap
        // scaled by the window's world x scale.
        return box.transform.TransformPoint(new Vector3(box.offset.x - box.size.x / 2f, box.offset.y, 0f)).x
            - ListGap * _window.transform.lossyScale.x;
    }

    /// <summary>
    /// Redraws only the panel's controls with the current view, without rebuilding the rest of the
    /// detail.
    /// </summary>
    private void RedrawPanel()
    {
        if (_panel != null) _detail?.DrawControls(_panel, _view, null);
    }

    /// <summary>
    /// Places one click area on each panel hit, converting each hit box from the detail box's space
    /// into column space.
    /// </summary>
    private void PlaceHits(Transform box)
    {
        var column = _column.transform;
        // Areas sit one unit nearer than the detail box in column z.
        float depth = column.InverseTransformPoint(box.position).z - 1f;
        for (int i = 0; i < _hits.Count; i++)
        {
            // Areas are made only when the hit count exceeds those already made; the index is
            // copied for the click lambda.
            if (i == _hitAreas.Count)
            {
                int index = i;
                var area = HitArea(column, "ForgeUI.PanelHit" + i, () => PanelPress(index), out var route);
                _hitAreas.Add((area, route));
            }

            var item = _hitAreas[i].item;
            if (item == null || item.WasCollected) continue;

            // Corners are reordered after conversion, since the two spaces may differ in
            // orientation.
            var rect = _hits[i].Box;
            var min = column.InverseTransformPoint(box.TransformPoint(new Vector3(rect.xMin, rect.yMin, 0f)));
            var max = column.InverseTransformPoint(box.TransformPoint(new Vector3(rect.xMax, rect.yMax, 0f)));
            NativeUi.SetActive(item, true);
            Place(item, Rect.MinMaxRect(Math.Min(min.x, max.x), Math.Min(min.y, max.y), Math.Max(min.x, max.x), Math.Max(min.y, max.y)), depth);
        }

        // Areas left over from an earlier, longer hit list are hidden, not destroyed.
        for (int i = _hits.Count; i < _hitAreas.Count; i++)
        {
            var item = _hitAreas[i].item;
            if (item is not null && !item.WasCollected) NativeUi.SetActive(item, false);
        }
    }

    /// <summary>
    /// Ends the picker once: logs the close, restores the native window and headers, releases every
    /// card, route and area it made, and tells the source.
    /// </summary>
    private void TakeDown(bool closing, string via)
    {
        // A second call, for example from Close after a game pop-up already took the picker down,
        // does nothing.
        if (_disposed) return;
        _disposed = true;

        Plugin.Notice("ui-picker-closed " + Source.GetType().FullName + ": via " + via + " at frame " + Time.frameCount
            + ", last press " + (_lastPressFrame < 0 ? "none" : _lastPress + " at frame " + _lastPressFrame));

        // Current is cleared only when it still points here, so a newer picker is not lost.
        if (Current == this) Current = null;
        _lastClosed = Source;
        // Toggle and Tick read this frame to hold off reopening and destruction.
        _closedFrame = Time.frameCount;

        try
        {
            if (_window != null && !_window.WasCollected)
            {
                // Only a real close hides the window; when the game is opening its own pop-up the
                // window stays visible.
                if (closing) ((RectTransformComp)_window).SetVisible(false);
                // The content list is replaced by an empty one, so the window no longer refers to
                // the picker's cards.
                _window.m_contentItems = new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();

                // Every item the picker added as non-content is removed from the window's list, so
                // none are left behind.
                var others = _window.m_nonContentItems;
                if (others != null)
                {
                    foreach (var (card, _, _) in _slots)
                        if (card != null && !card.WasCollected) others.Remove(card);
                    if (_columnHitArea != null && !_columnHitArea.WasCollected) others.Remove(_columnHitArea);
                    if (_scrollUp != null && !_scrollUp.WasCollected) others.Remove(_scrollUp);
                    if (_scrollDown != null && !_scrollDown.WasCollected) others.Remove(_scrollDown);
                    foreach (var (item, _) in _hitAreas)
                        if (item != null && !item.WasCollected) others.Remove(item);
                    if (_gear != null && !_gear.WasCollected) others.Remove(_gear);
                    if (_titleBar != null && !_titleBar.WasCollected) others.Remove(_titleBar);
                }

                // The info box's main icon is switched back on.
                if (_window.InfoBox?.m_infoMainIcon != null) _window.InfoBox.m_infoMainIcon.enabled = true;
                // Native scale and position captured by the constructor go back on the window.
                _window.transform.localScale = _windowScale;
                _window.transform.localPosition = _windowPosition;
            }
        }
        catch (Exception e) { Plugin.Error("ui-emptying-pop-up-lists-after-picker", "Emptying the pop-up lists after the picker failed: " + e); }

        try
        {
            _tabSkin.Destroy();
            // Each lifted header goes back to its recorded place.
            foreach (var (box, position) in _lifted)
                if (box != null && !box.WasCollected) box.localPosition = position;
            _lifted.Clear();
            _detail?.Destroy();
            _detail = null;
            _frame?.Destroy();
            _frame = null;
        }
        catch (Exception e) { Plugin.Error("ui-removing-pickers-tabs-details-failed", "Removing the picker's tabs and details failed: " + e); }

        // Cards and routes are released outside the try blocks, so they are freed even if
        // restoring the window failed.
        foreach (var (card, _, route) in _slots) Release(card, route);
        foreach (var (card, _, _, route) in _entryCards) Release(card, route);
        _slots.Clear();
        _entryCards.Clear();

        Input.Unroute(_columnRoute);
        Input.Unroute(_scrollUpRoute);
        Input.Unroute(_scrollDownRoute);
        Input.Unroute(_gearRoute);
        Input.Unroute(_barRoute);
        foreach (var (_, route) in _hitAreas) Input.Unroute(route);
        _hitAreas.Clear();

        // The column and all its children go to Dying with it, for Tick to destroy.
        if (_column != null && !_column.WasCollected)
        {
            _column.SetActive(false);
            Dying.Add(_column);
        }

        try
        {
            // Only a real close empties the window's content; a game pop-up fills it itself.
            if (closing && _window != null && !_window.WasCollected) _window.ClearContent();
        }
        catch (Exception e) { Plugin.Error("ui-clearing-pop-up-after-picker-failed", "Clearing the pop-up after the picker failed: " + e); }

        // The source's close hook failure is logged and does not stop the sweep request.
        try { Source.Closed(); }
        catch (Exception e) { Plugin.Error("ui-picker-source-failed-closing", "Picker source " + Source.GetType().FullName + " failed on closing: " + e); }

        // The next Tick on a later frame runs IconSilhouette.Sweep.
        _sweep = true;
    }
}
