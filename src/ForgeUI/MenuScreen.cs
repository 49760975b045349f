using System;
using System.Collections.Generic;
using CellMenu;
using TMPro;
using UnityEngine;

namespace ForgeUI;

// A menu screen you fill as you go: `AddSection` down the left, `AddTab` across the top over the
// columns, `AddWindow` adds one column beside the last, each built from the game's own settings
// widgets. `FillScreen` spreads the columns across the whole screen.
public sealed class MenuScreen
{
    internal const float FillTop = 530f;   // where a filled column's header goes, default top
    internal const float FillGap = 24f;    // between columns filling the screen
    internal const float BelowWindow = 45f; // clear edge below a window
    internal const float SectionX = -1180f;
    internal const float SectionTop = 550f;
    internal const float SectionStep = 80f;
    internal const float WindowX = -830f;
    internal const float WindowTop = 550f;
    internal const float WindowGap = 60f;
    internal const float WindowHeight = 880f;
    internal const float RowHeight = 50f;
    internal const float RowGap = 5f;
    internal const float RowInset = 20f;
    internal const float CellPad = 14f;
    internal const float CellGap = 12f;
    internal const string RowName = "ForgeUI.ScreenRow";

    private readonly UITexts _texts;
    private readonly List<MenuScreenWindow> _windows = new();
    private int _sections;
    private bool _fill;
    private float _fillRoom;
    private float _nextX = WindowX;
    private float _gap = WindowGap;

    internal readonly List<GameObject> Created = new();
    internal readonly HashSet<nint> Mine = new();
    internal readonly List<RouteKey> Routes = new();
    private readonly List<RouteKey> _toastRoutes = new();
    private readonly List<(Transform T, Vector3 P, Vector3 S)> _rest = new();
    private float _scale = 1f;

    internal MenuScreen(CM_PageSettings page, Transform holder, UITexts texts,
        GameObject section, GameObject redButton, CM_ScrollWindow window, CM_SettingsItem row)
    {
        Page = page;
        Holder = holder;
        _texts = texts;
        SectionTemplate = section;
        RedTemplate = redButton;
        WindowTemplate = window;
        RowTemplate = row;
    }

    internal CM_PageSettings Page { get; }
    internal Transform Holder { get; }
    internal GameObject SectionTemplate { get; }
    internal GameObject RedTemplate { get; }
    internal CM_ScrollWindow WindowTemplate { get; }
    internal CM_SettingsItem RowTemplate { get; }
    // the text in this screen's language, empty for none
    internal string Text(UIText text) => (text ?? UIText.Empty).In(_texts);

    // hover tips on items, opened the first time their item is hovered
    private readonly List<Tip> _tips = new();

    internal void AddTip(CM_Item item, string text) => _tips.Add(new Tip { Item = item, Text = text });

    internal void ShowTips()
    {
        foreach (Tip tip in _tips)
        {
            CM_Item item = tip.Item;
            if (item == null || item.WasCollected) continue;
            bool hovering = item.m_isHovering;
            if (tip.Shown == null)
            {
                // `Tried` allows one attempt per tip; if no panel could be made, it is never asked
                // for again.
                if (!hovering || tip.Tried) continue;
                tip.Tried = true;
                // The tip panel reaches out from the item's box. For a 100x40 box at (0,0) it
                // spans from (-200,-160), 500 wide and 360 tall.
                tip.Shown = MenuItemTooltip.On(item, box => new Rect(
                    RectReads.XMin(box) - RectReads.Width(box) * 2f, RectReads.YMin(box) - RectReads.Height(box) * 4f,
                    RectReads.Width(box) * 5f, RectReads.Height(box) * 9f));
                if (tip.Shown == null) continue;
            }
            tip.Shown.Show(tip.Text, hovering);
        }
    }

    public void AddSection(UIText text, bool selected, Action onClick) 
    {
        CM_Item item = Button(SectionTemplate, Text(text), onClick);
        // Post-increment: the first section sits at 550, the second at 470.
        item.transform.localPosition = new Vector3(SectionX, SectionTop - SectionStep * _sections++, 0f);
        Bright(item, selected);
    }

    // one more column, right of the last, below the tab rows; `below` keeps room free under it
    public MenuScreenWindow AddWindow(UIText header, float width, float below = 0f, bool fit = false)
    {
        // Tabs take room off the top, so they must be added before the columns they sit over. With
        // one tab row, top is 550 - 66 = 484 and room is 880 - 66 = 814.
        float top = (_fill ? FillTop : WindowTop) - TabsHeight;
        float room = (_fill ? _fillRoom : WindowHeight) - below - TabsHeight;
        GameObject piece = Copy(WindowTemplate.gameObject, "ForgeUI.ScreenWindow");
        CM_ScrollWindow window = piece.GetComponent<CM_ScrollWindow>() ?? throw new InvalidOperationException("the settings window copy has no CM_ScrollWindow");
        Transform content = window.m_contentContainer != null ? window.m_contentContainer.transform : null;
        if (content != null)
        {
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                Drop(content.GetChild(i).gameObject);
            }
        }
        // the timed buttons the copy came with
        foreach (CM_TimedButton button in piece.GetComponentsInChildren<CM_TimedButton>(true))
        {
            Drop(button.gameObject);
        }
        window.Setup();
        window.m_posStart = WindowTemplate.m_posStart;
        window.SetSize(new Vector2(width, room));
        string head = Text(header);
        window.SetHeader(head);
        piece.transform.localPosition = new Vector3(_nextX, top, 0f);
        // The window's underside is `top - room - BelowWindow`; the toast follows it there.
        MenuScreenWindow made = new(this, window, head, width, room, fit, _nextX, top - room - BelowWindow);
        _nextX += width + _gap;
        _windows.Add(made);
        return made;
    }

    // the room the tab rows take above the columns
    private float TabsHeight => _tabRows * TabRowStep;

    internal const float TabGap = 16f;
    internal const float TabRowStep = 66f;
    internal const float HeaderTab = 40f;
    private int _tabRows;
    private float _tabX;     // the next left-hand tab's left edge
    private float _tabRight; // the next right-hand tab's right edge

    // the toast's share of the screen under the columns
    internal const float ToastHeight = 95f;
    private Vector2 _fitFor;    // the screen size the pieces are fitted for
    private Vector2 _shift;     // and the fit's offset
    internal const float EdgeGap = 30f;     // size of empty space from the screen's edges

    // a tab sized to its own words - next along the top row, or onto a new row when it would
    // reach the right-pinned ones, which stack from the right edge; without a click it is
    // dimmed and unclickable
    public void AddTab(UIText text, bool selected, Action onClick, bool right = false)
    {
        if (_tabRows == 0)
        {
            _tabRows = 1;
            _tabX = _nextX;
        }
        CM_Item tab = Button(SectionTemplate, onClick == null ? MenuText.Tint(Text(text), MenuTone.Dim) : Text(text), onClick ?? (() => { }));
        TextMeshPro label = tab.GetComponentInChildren<TextMeshPro>(true);
        if (label is not null)
        {
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
        }
        // measured at the origin, then placed
        tab.transform.localPosition = Vector3.zero;
        // The tab is measured at the origin; the rectangle is the fallback box.
        Rect box = MenuCanvas.BoxIn(Holder, tab.GetComponentInChildren<BoxCollider2D>(), new Rect(0f, -25f, 300f, RowHeight));
        float left;
        if (right)
        {
            left = _tabRight - box.width;
            _tabRight = left - TabGap;
        }
        else
        {
            // `_tabX > _nextX` keeps the first tab of a row from wrapping, so a tab too wide for
            // the row still lands on it.
            if (_tabX > _nextX && _tabX + box.width > _tabRight) NextTabRow();
            left = _tabX;
            _tabX += box.width + TabGap;
        }
        // Right-pinned tabs always sit on the first row. Each later left row is 66 lower: row 2's
        // top line is 570 - 66 = 504.
        float topLine = WindowTop + 20f - (right ? 0f : _tabRows - 1) * TabRowStep;
        // Offset by the box's own corner, so its left edge lands on `left` and its top on the top
        // line.
        tab.transform.localPosition = new Vector3(left - box.xMin, topLine - box.yMax, 0f);
        if (onClick == null && tab.m_collider != null) tab.m_collider.enabled = false;
        Bright(tab, selected);
    }

    public void NextTabRow()
    {
        if (_tabRows == 0)
        {
            _tabRows = 1;
            _tabX = _nextX;
        }
        // Called before any tab, this leaves the first row empty and starts on the second.
        _tabRows++;
        _tabX = _nextX;
    }

    // the span left across the screen after the next column of the given width, clear of the
    // screen edge; `minimum` when there is nothing to measure by
    public float RoomAcross(float nextWidth, float minimum)
    {
        Vector2 screen = Page.m_screenResVec2;
        float scale = Holder.localScale.x != 0f ? Holder.localScale.x : 1f;
        float gap = nextWidth > 0f ? nextWidth + _gap : 0f;
        // Example: a 1920 screen at scale 1, `_nextX` -830 and a next width of 400 leaves 960 - 30
        // + 830 - 460 = 1300.
        return screen.x > 0f
            ? Math.Max(minimum, screen.x / 2f / scale - EdgeGap - _nextX - gap)
            : minimum;
    }

    public void Rebuild() => MenuScreens.Rebuild();

    // spread the next columns across the whole screen, from its left edge
    public void FillScreen(float minimumWidth)
    {
        Vector2 screen = Page.m_screenResVec2;
        if (screen.x <= 0f || screen.y <= 0f) return;
        float scale = Holder.localScale.x != 0f ? Holder.localScale.x : 1f;
        float width = screen.x / scale - WindowGap; // screen's width left across the joined columns
        _fill = true;
        _gap = FillGap;
        _nextX = -screen.x / 2f / scale + EdgeGap;
        // Right-pinned tabs stack from here; outside fill mode `_tabRight` stays 0.
        _tabRight = screen.x / 2f / scale - EdgeGap;
        // When the minimum width overflows the screen, columns are made taller by that same
        // factor. For example, a 1920x1080 screen at scale 1 gives width 1860; with minimum 2480
        // the factor is 0.75, so room is (530 + 540 - 30) / 0.75, about 1387. A minimum of 0 gives
        // infinity, so the factor stays 1.
        _fillRoom = (FillTop + screen.y / 2f / scale - EdgeGap) / Math.Min(1f, width / minimumWidth);
    }

    public float ToastRoom => 0f;

    // a notice on the screen's toast, with an optional action button after the words
    public void Toast(UIText text, NoticeTone tone = NoticeTone.Alert, float seconds = 4f,
        UIText action = null, Action onAction = null)
        => MenuScreens.Toast(Text(text), tone, seconds, action == null ? null : Text(action), onAction);

    // the widest window
    private MenuScreenWindow ToastHost
    {
        get
        {
            MenuScreenWindow host = null;
            foreach (MenuScreenWindow window in _windows)
            {
                // Strict `>` keeps the first of equally wide windows. With no windows there is no
                // host and no toast piece.
                if (host == null || window.Width > host.Width) host = window;
            }
            return host;
        }
    }

    // the toast's pieces on the widest window
    internal void ShowToast(string text, NoticeTone tone, string action, Action onAction)
    {
        ToastPiece = ToastHost?.Strip(
            MenuText.Tint(text, tone == NoticeTone.Warn ? MenuTone.Warn : tone == NoticeTone.Alert ? MenuTone.Alert : MenuTone.Bright),
            action, onAction, _toastRoutes);
    }

    internal GameObject ToastPiece { get; private set; }

    // build the toast again on the current widest window
    internal void Retoast()
    {
        GameObject old = ToastPiece;
        // The old toast is released before the host is laid out again and a new toast built. The
        // new one is adopted so `Hold` moves it, then refit because the host's size changed.
        if (old is not null) Release(_toastRoutes, new List<GameObject> { old });
        ToastPiece = null;
        ToastHost?.Relayout(MenuScreens.ToastShowing ? ToastHeight : 0f);
        MenuScreens.ShowToast(this);
        if (ToastPiece != null) Adopt(ToastPiece);
        Refit();
    }

    // keep the toast under its window when that window moves
    internal void ToastFollows(MenuScreenWindow window)
    {
        GameObject piece = ToastPiece;
        // Sets the piece's rest when it has one, so `Hold` keeps it there instead of snapping it
        // back.
        if (piece is not null && !piece.WasCollected && ToastHost == window)
            Put(piece.transform, new Vector3(window.Left, window.Under, 0f));
    }

    internal IReadOnlyList<MenuScreenWindow> Windows => _windows;

    // once the rows are built: keep the toast's room, finish the windows and remember where
    // every piece rests
    internal void Finish()
    {
        // The toast's room is kept before the windows finish. Rests are recorded only after
        // everything is built, then fitted at once.
        ToastHost?.KeepToastRoom(MenuScreens.ToastShowing ? ToastHeight : 0f);
        foreach (MenuScreenWindow window in _windows) window.Finish();
        MenuScreens.ShowToast(this);
        _rest.Clear();
        foreach (GameObject piece in Created) 
            _rest.Add((piece.transform, piece.transform.localPosition, piece.transform.localScale));
        Refit();
    }

    // register a piece built after the screen settled
    internal void Adopt(GameObject go)
    {
        var t = go.transform;
        _rest.Add((t, t.localPosition, t.localScale));
        MenuScreens.Adopted(go);
    }

    // undo what `Copy` and the routes made, for a row or a whole window
    internal void Release(List<RouteKey> routes, List<GameObject> pieces)
    {
        // Unroutes every key and removes them from `Routes`; the caller's lists, routes and
        // pieces, are left empty.
        if (routes.Count > 0)
        {
            HashSet<RouteKey> spent = new(routes);
            foreach (RouteKey k in routes) Input.Unroute(k);
            Routes.RemoveAll(spent.Contains);
            routes.Clear();
        }
        foreach (GameObject go in pieces)
        {
            if (go == null || go.WasCollected) continue;
            nint dead = go.Pointer;
            // Only top-level copies are in `Mine`, `Created` and `_rest`; pieces copied under a
            // parent just go with it.
            if (Mine.Remove(dead))
            {
                Created.Remove(go);
                nint tgone = go.transform.Pointer;
                _rest.RemoveAll(r => r.T != null && !r.T.WasCollected && r.T.Pointer == tgone);
            }
            _tips.RemoveAll(tip => tip.Item == null || tip.Item.WasCollected
                || tip.Item.gameObject.Pointer == dead);
            MenuScreens.Forget(go);
            Drop(go);
        }
        pieces.Clear();
    }

    // move one of our pieces up by `up` - its rest where it has one, else its place
    internal void Shift(Transform piece, float up)
    {
        int i = RestIndex(piece);
        // A registered piece moves through its rest, since `Hold` would overwrite its position.
        if (i < 0) { piece.localPosition += new Vector3(0f, up, 0f); return; }
        (Transform t, Vector3 pos, Vector3 sc) = _rest[i];
        _rest[i] = (t, pos + new Vector3(0f, up, 0f), sc);
    }

    // set a piece's rest, or its place where it has none
    private void Put(Transform piece, Vector3 position)
    {
        int i = RestIndex(piece);
        if (i < 0) { piece.localPosition = position; return; }
        _rest[i] = (_rest[i].T, position, _rest[i].S);
    }

    private int RestIndex(Transform piece)
    {
        // Rests are matched by native pointer, not by managed reference, and collected transforms
        // are skipped.
        nint at = piece.Pointer;
        for (int i = 0; i < _rest.Count; i++)
        {
            if (_rest[i].T != null && !_rest[i].T.WasCollected && _rest[i].T.Pointer == at) return i;
        }
        return -1;
    }

    // fit again, now
    internal void Refit()
    {
        _fitFor = Vector2.zero;
        Hold();
    }

    // keep every piece at its rest, scaled and shifted by the fit and against the page's pan
    internal void Hold()
    {
        if (_rest.Count == 0) return;
        // fit only when the screen's size changes, not each frame
        Vector2 size = Page.m_screenResVec2;
        // `Refit` zeroes `_fitFor`, so the next call fits even at the same size.
        if (size != _fitFor && size.x > 0f && size.y > 0f)
        {
            _fitFor = size;
            Fit(size);
        }
        Vector3 pan = PagePan.Offset(Page, _rest[0].T);
        foreach ((Transform t, Vector3 pos, Vector3 sc) in _rest)
        {
            if (t == null || t.WasCollected) continue;
            Vector3 want = new(pos.x * _scale + _shift.x - pan.x, pos.y * _scale + _shift.y - pan.y, pos.z);
            // Skips writing when nothing moved.
            if (t.localPosition != want) t.localPosition = want;
        }
    }

    /// <summary>
    /// Measures every piece's drawn bounds at its rest, fits that box inside the screen's margins,
    /// and stores the scale and shift that `Hold` applies. Reached only through `Hold`, after its
    /// empty check, so `_rest[0]` exists.
    /// </summary>
    private void Fit(Vector2 size)
    {
        // reset first, so the pieces measure at rest
        foreach ((Transform t, Vector3 pos, Vector3 sc) in _rest)
        {
            t.localPosition = pos;
            t.localScale = sc;
        }
        float low = float.MaxValue, bottom = float.MaxValue, high = float.MinValue, top = float.MinValue;
        foreach ((Transform t, _, _) in _rest)
        {
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(false))
            {
                // setting rows are left out of the measure
                if (r.GetComponentInParent<CM_SettingsItem>() != null) continue;
                Vector3 lo = Holder.InverseTransformPoint(r.bounds.min);
                Vector3 hi = Holder.InverseTransformPoint(r.bounds.max);
                // After the inverse transform either corner may come out as the smaller one, so
                // both are compared on each axis.
                low = Math.Min(low, Math.Min(lo.x, hi.x));
                high = Math.Max(high, Math.Max(lo.x, hi.x));
                bottom = Math.Min(bottom, Math.Min(lo.y, hi.y));
                top = Math.Max(top, Math.Max(lo.y, hi.y));
            }
        }
        // no measurable content: default size + centre
        _scale = 1f;
        _shift = Vector2.zero;
        if (high <= low || top <= bottom) return;
        // the screen's margins at the holder's scale, the top kept below the menu bar
        float scale = Holder.localScale.x != 0f ? Holder.localScale.x : 1f;
        float X = size.x / 2f / scale, Y = size.y / 2f / scale;
        float top_edge = Y - EdgeGap;
        var bar = Page.GetComponentInChildren<CM_MenuBar>();
        if (bar is not null)
        {
            // The bar is measured where it sits now, so the pan offset is added back to compare it
            // with pieces measured at rest, without the pan.
            Vector3 off = PagePan.Offset(Page, _rest[0].T);
            foreach (Renderer r in bar.GetComponentsInChildren<Renderer>(false))
            {
                if (r.GetComponentInParent<CM_ScrollWindow>() != null) continue;
                top_edge = Math.Min(top_edge, Holder.InverseTransformPoint(r.bounds.min).y + off.y - EdgeGap);
            }
        }
        var (s, x, y) = BoxFit.Fit(new HudBox(low, bottom, high, top),
            new HudBox(-X + EdgeGap, -Y + EdgeGap, X - EdgeGap, top_edge));
        _scale = s;
        _shift = new Vector2(x, y);
        foreach ((Transform t, _, Vector3 sc) in _rest)
            t.localScale = sc * s;
    }

    // a copied native widget under our own name, shown: the menu's templates ship hidden
    internal GameObject Copy(GameObject template, string name, Transform parent = null)
    {
        GameObject go = UnityEngine.Object.Instantiate(template, parent ?? Holder);
        go.name = name;
        NativeUi.StripLocalization(go); // ours to translate
        go.SetActive(true);
        // Only copies placed straight under `Holder` are tracked for fitting and release.
        if (parent == null)
        {
            Created.Add(go);
            Mine.Add(go.Pointer);
        }
        return go;
    }

    internal CM_Item Button(GameObject template, string text, Action onClick,
        List<RouteKey> owner = null)
    {
        GameObject go = Copy(template, "ForgeUI.ScreenButton");
        CM_Item item = go.GetComponent<CM_Item>() ?? throw new InvalidOperationException("the settings button copy has no CM_Item");
        NoTooltip(item);
        item.SetText(text);
        Route(item, onClick, owner);
        return item;
    }

    // a click routed onto an existing item
    internal void Route(CM_Item item, Action onClick, List<RouteKey> owner = null)
    {
        RouteKey key = Input.Route(item, Guard(onClick));
        Routes.Add(key);
        owner?.Add(key);
    }

    // drops the stock tooltip a copied item carries
    internal static void NoTooltip(CM_Item item)
    {
        TooltipInfo info = item.m_tooltipInfo;
        if (info == null) return;
        info.UseTooptip = false;
        info.TooltipHeader = "";
        info.TooltipText = "";
        item.m_tooltipInfo = info;
    }

    internal static void Bright(CM_Item item, bool on)
    {
        // Only raises the alpha; unselected items keep the stock value.
        if (on) item.m_textAlphaOut = 1f; // stock halves an unhovered page's rows
        item.CheckAndSetTextAlpha();
    }

    // the click, guarded: a failure is logged, and a paused dialog is redrawn unless the click
    // already refreshed it
    internal static Action Guard(Action onClick) => () =>
    {
        // The refresh count is taken before the click. A paused dialog is then redrawn only if the
        // click didn't refresh it itself. A thrown exception is logged, not rethrown, so the
        // redraw still happens.
        bool paused = MenuScreens.StopAsking(out MenuScreenWindow page);
        int refreshes = page?.Refreshes ?? 0;
        try { onClick(); }
        catch (Exception ex) { Plugin.Error("ui-menu-screen-click-failed", "Menu screen click failed: " + ex); }
        if (paused && (page == null || page.Refreshes == refreshes)) MenuScreens.Redraw(page);
    };

    internal static void Drop(GameObject go)
    {
        // Hidden first, since `Destroy` only takes effect at the end of the frame.
        go.SetActive(false);
        UnityEngine.Object.Destroy(go);
    }

    private sealed class Tip
    {
        internal CM_Item Item;
        internal string Text = "";
        internal MenuItemTooltip Shown; // the panel once hovered
        internal bool Tried;             // already asked for once
    }
}
