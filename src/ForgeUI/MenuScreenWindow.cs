using System;
using System.Collections.Generic;
using CellMenu;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// A scroll window on a menu screen: rows of cells, a selection mark on one
/// of them, and buttons laid out in columns below it.
/// </summary>
public sealed class MenuScreenWindow
{
    
    internal MenuScreenWindow(MenuScreen screen, CM_ScrollWindow window, string header,
                              float width, float height, bool fit, float x, float under)
    {
        _header = header;
        _under = under;
        // The position before any shift is kept, so emptying and layout always measure from it.
        _baseUnder = under;
        // Buttons stack in columns, each column filled from its own top.
        // A window that never sets its buttons has one column.
        _cursor = new[] { under };
        _screen = screen;
        _window = window;
        _width = width;
        _height = height;
        // _shown starts at the full height, so the first layout calls SetSize only when fitting
        // makes the window smaller.
        _shown = height;
        _fit = fit;
        _x = x;
    }

    private readonly MenuScreen _screen;
    private readonly CM_ScrollWindow _window;
    private readonly Il2CppSystem.Collections.Generic.List<iScrollWindowContent> _rows = new();

    // Each row's height, for the layout to fit the window to its rows.
    private readonly List<float> _rowHeights = new();
    private readonly List<CM_SettingsItem> _items = new();
    private readonly List<Transform> _buttons = new();
    private float[] _cursor;
    private float[] _weights = { 1f };
    private string _header;
    private readonly float _width;
    private readonly float _height;
    private readonly float _x;
    private readonly float _baseUnder;
    private float _under;
    private Action<MenuScreenWindow>? _fill;
    private CM_SettingsItem? _lastRow;

    // How far the buttons have been moved up with a window that shrank to
    // its rows.
    private float _shift;

    private const float LineStep = 36;
    private const float FramePad = 100;
    private const float StripActionShare = 16;
    private const float StripCloseShare = 5;
    private const float ButtonGap = 30;
    private const float MainScale = 1.25f;
    private const float DisabledAlpha = 0.3f;

    private const float OutlineWidth = 2;
    private static readonly Color SelectedFill = new(0.95f, 0.72f, 0.28f, 0.32f);
    private static readonly Color SelectedLine = new(1, 0.82f, 0.42f, 1);

    private readonly List<List<GameObject>> _marks = new();

    // Per row, the cells that go bold while the row is selected.
    private readonly List<List<TextMeshPro>> _strong = new();
    private int _selected = -1;

    private readonly List<RouteKey> _routes = new();

    private float _shown;
    private float _toastRoom;
    private bool _fit;
    private float[] _stops = Array.Empty<float>();
    private int[] _right = Array.Empty<int>();
    private float[]? _widths;
    private int _flexible;

    /// <summary>
    /// One line of an entry: its cells, the column fractions they break
    /// at, and which of them are right-aligned.
    /// </summary>
    public readonly record struct MenuLine(IReadOnlyList<string> Cells,
                                           IReadOnlyList<float> Stops,
                                           IReadOnlyList<int> RightAligned);

    // ---- content ------------------------------------------------------------

    /// <summary>
    /// Fills the window now, and keeps the filler so that
    /// <see cref="Refresh"/> can fill it again.
    /// </summary>
    public void Content(Action<MenuScreenWindow> fill)
    {
        _fill = fill;
        fill(this);
    }

    /// <summary>Whether the window is on the screen that is showing.</summary>
    public bool Shown => ReferenceEquals(MenuScreens.Current, _screen)
                         && null != _window && !_window.WasCollected;

    internal int Refreshes { get; private set; }

    internal bool Refillable => null != _fill;

    /// <summary>
    /// Empties the window and fills it again through its Content, keeping
    /// the scroll position. A window without Content rebuilds its screen.
    /// </summary>
    public void Refresh()
    {
        // A window off the current screen is left alone, with no refill and no rebuild.
        if (!Shown)
        {
            return;
        }

        if (null == _fill)
        {
            Plugin.Error("ui-menu-window-refresh-without-content",
                         "Menu screen window '" + _header
                         + "' was refreshed but was not filled through Content; the whole screen is built again instead.");
            MenuScreens.Rebuild();
            return;
        }

        // Read before emptying, because the refill and layout move the rows.
        float offset = Scrolled;
        Empty();
        try
        {
            _fill(this);
        }
        catch (Exception e)
        {
            Plugin.Error("ui-menu-window-refresh-failed",
                         "Menu screen window '" + _header
                         + "' could not be filled again; it shows what was added before the failure: " + e);
        }

        // A fill that throws still has its partial rows finished and laid out, so the window never
        // stays empty and half built.
        Finish();
        foreach (var button in _buttons)
        {
            _screen.Adopt(button.gameObject);
        }
        _screen.ToastFollows(this);
        _screen.Refit();
        // The scroll position is restored last, once the refit has settled the window's size.
        ScrollTo(offset);
        Refreshes++;
    }

    private void Empty()
    {
        var gone = new List<GameObject>(_items.Count + _buttons.Count);
        foreach (var item in _items)
        {
            if (null != item)
            {
                gone.Add(item.gameObject);
            }
        }
        foreach (var button in _buttons)
        {
            if (null != button)
            {
                gone.Add(button.gameObject);
            }
        }
        // Routes and objects are handed to the screen before the lists that name them are cleared.
        _screen.Release(_routes, gone);

        _rows.Clear();
        _rowHeights.Clear();
        _items.Clear();
        _buttons.Clear();
        _marks.Clear();
        _strong.Clear();
        _selected = -1;
        _lastRow = null;
        _stops = Array.Empty<float>();
        _widths = null;
        _right = Array.Empty<int>();
        _weights = new[] { 1f };
        // Emptying forgets the column setup, so a refill lays out one column until it calls
        // Buttons again.
        _cursor = new[] { _baseUnder };
        _under = _baseUnder;
        _shift = 0;
    }

    /// <summary>
    /// A row of several lines, each with its own cells and columns. The
    /// first line's cells go bold when the row is selected.
    /// </summary>
    public void AddEntry(IReadOnlyList<MenuLine> lines, Action? onClick = null, bool selected = false)
    {
        // Each line after the first adds LineStep to the row's 50. Three lines give 50 + 2 * 36 =
        // 122.
        var row = Row(onClick, selected, 50 + Math.Max(0, lines.Count - 1) * LineStep);
        for (int i = 0; i < lines.Count; i++)
        {
            // Only the first line's cells go bold. The line index and count place each line in the
            // row's height.
            Cells(row, lines[i].Cells, lines[i].Stops, lines[i].RightAligned, i == 0, i, lines.Count);
        }
    }

    /// <summary>A row that shows one text as the template draws it.</summary>
    public void AddRow(UIText text, Action? onClick = null, bool selected = false)
    {
        Row(onClick, selected).SetText(_screen.Text(text));
    }

    /// <summary>
    /// Sets the column fractions of the rows still to come, and which
    /// of them hold right-aligned numbers. No cells break anywhere
    /// without them; consecutive empties widen the earlier cell.
    /// </summary>
    public void Columns(float[] stops, params int[] rightAligned)
    {
        // Setting shared stops drops any absolute widths. Whichever of the two was called last
        // decides how the rows break.
        _stops = stops ?? Array.Empty<float>();
        _widths = null;
        _right = rightAligned ?? Array.Empty<int>();
    }

    /// <summary>
    /// The columns of a grid that do not share the window's width: each
    /// of <paramref name="widths"/> in absolute units, the optional
    /// column flexing with whatever each row is wider than. From them
    /// the row measures its own breakpoints.
    /// </summary>
    public void ColumnWidths(float[] widths, int flexible,
                             params int[] rightAligned)
    {
        // Setting widths drops any shared stops, and the rows measure their own from these.
        _widths = widths ?? Array.Empty<float>();
        _flexible = flexible;
        _stops = Array.Empty<float>();
        _right = rightAligned ?? Array.Empty<int>();
    }

    private IReadOnlyList<float> StopsFor(CM_SettingsItem row)
    {
        // Without absolute widths, every row shares the same stops.
        if (_widths == null)
        {
            return _stops;
        }

        float column = Span(row).width;
        float fixedWidths = 0;
        for (int i = 0; i < _widths.Length; i++)
        {
            if (i != _flexible)
            {
                fixedWidths += _widths[i];
            }
        }

        // As many breakpoints as the columns that follow them need: a
        // flex width absorbs every breakpoint up to the end, and so
        // does a flex between or behind fixed ones.
        var stops = new float[Math.Max(0, _widths.Length - 1)];
        float sum = 0;
        for (int i = 0; i < stops.Length; i++)
        {
            // The flexible column takes whatever the fixed widths leave, and never less than 0.
            // Each stop is clamped to FramePad. For widths {100, 0, 80} with column 1 flexible and
            // a span of 500, the fixed widths total 180. The stops are then 100/500*100 = 20 and
            // (100+320)/500*100 = 84.
            sum += i == _flexible ? Math.Max(0, column - fixedWidths) : _widths[i];
            stops[i] = Math.Min(FramePad, sum / column * FramePad);
        }
        return stops;
    }

    /// <summary>
    /// Draws a line of header cells, kept apart from the rows of the
    /// level lists so a cell index means the same kind everywhere.
    /// </summary>
    public void AddHeader(params UIText[] cells)
    {
        AddHeader(null, -1, cells);
    }

    /// <summary>
    /// A header whose cells are themselves the means of reordering: the
    /// action fires with the index of the cell under the pointer, and the
    /// mode in effect is drawn bright against the dim others.
    /// </summary>
    public void AddHeader(Action<int>? onClick, int current,
                          params UIText[] cells)
    {
        var texts = new string[cells.Length];
        for (int i = 0; i < cells.Length; i++)
        {
            texts[i] = MenuText.Tint(_screen.Text(cells[i]),
                                     i == current ? MenuTone.Bright : MenuTone.Dim);
        }

        // Declared before the lambda so the handler can read the row once Row has returned it.
        CM_SettingsItem? made = null;
        // The click handler reads stops through the closure, so it sees the value set after the
        // row exists. StopsFor needs the row to measure its span.
        IReadOnlyList<float> stops = _stops;
        made = Row(null == onClick ? null : () =>
        {
            if (null != made && Column(made, stops, out int column))
            {
                onClick(column);
            }
        }, false);
        // Measured from this row, so a grid header breaks at the same places as the grid rows made
        // after it.
        stops = StopsFor(made);
        Cells(made, texts, stops, _right);
    }

    /// <summary>
    /// Replaces the last row's tooltip. The tooltip only shows over a live
    /// row, so a row that exists for its tip also has to be clickable.
    /// </summary>
    public void Tooltip(UIText title, UIText text)
    {
        var row = _lastRow;
        if (null == row)
        {
            return;
        }
        TooltipInfo? info = row.m_tooltipInfo;
        if (null == info)
        {
            return;
        }

        info.UseTooptip = true;
        info.TooltipHeader = _screen.Text(title);
        info.TooltipText = _screen.Text(text);
        row.m_tooltipInfo = info;
        if (null != row.m_collider)
        {
            row.m_collider.enabled = true;
        }
    }

    /// <summary>
    /// Where the screen's pointer sits among a row's column breakpoints,
    /// in the row's own units: how many breakpoints it has run past.
    /// </summary>
    private bool Column(CM_SettingsItem row, IReadOnlyList<float> stops, out int column)
    {
        column = 0;
        Camera? camera = null;
        foreach (var candidate in Camera.allCameras)
        {
            // The first camera whose culling mask includes the row's layer is the one that draws
            // the row. Without such a camera, no column is reported and the click does nothing.
            if (0 != (candidate.cullingMask & (1 << row.gameObject.layer)))
            {
                camera = candidate;
                break;
            }
        }
        if (null == camera)
        {
            return false;
        }

        Vector3 point = UnityEngine.Input.mousePosition;
        // The pointer is unprojected at the row's own depth, so the world point lands on the row's
        // plane.
        float depth = camera.WorldToScreenPoint(row.transform.position).z;
        float local = row.transform.InverseTransformPoint(camera.ScreenToWorldPoint(
            new Vector3(point.x, point.y, depth))).x;

        (float left, float span) rowSpan = Span(row);
        // The pointer's local x is turned into the same 0-FramePad scale the stops use. Column
        // then counts how many stops it has reached or passed.
        float x = (local - rowSpan.left) / rowSpan.span * FramePad;
        while (column < stops.Count && x >= stops[column])
        {
            column++;
        }
        return true;
    }

    /// <summary>
    /// A row with one cell per column, for rows that slice up levels, exits,
    /// and similar pages.
    /// </summary>
    public void AddRow(IReadOnlyList<string> cells, Action? onClick = null, bool selected = false)
    {
        var made = Row(onClick!, selected);
        // Every cell of a plain row goes bold while the row is selected.
        Cells(made, cells, StopsFor(made), _right, true);
    }

    /// <summary>
    /// Adds a name-value line, the label widened to fit its text at the
    /// value's expense.
    /// </summary>
    public void AddField(UIText label, string value, float at = 38)
    {
        // The label takes 0 to at, and the value takes the rest of the span.
        var cells = Cells(Row(null, false), new[] { MenuText.Tint(_screen.Text(label), MenuTone.Dim), value },
                          new[] { at }, Array.Empty<int>());
        // Fewer than two cells come back when the template has no title, or the value's span is
        // empty.
        if (cells.Count < 2)
        {
            return;
        }

        TextMeshPro title = cells[0];
        TextMeshPro valueCell = cells[1];

        // How far the label's text overruns its cell. At zero or less, the label already fits.
        float overrun = title.GetPreferredValues(title.text).x
                   - title.rectTransform.sizeDelta.x;
        if (overrun <= 0)
        {
            return;
        }

        // The label gets one letter's width more as a gap, and the value
        // gives up what the label takes.
        overrun += title.GetPreferredValues("m").x;
        Grow(title, overrun);
        Grow(valueCell, -overrun);
    }

    private static void Grow(TextMeshPro cell, float by)
    {
        var rect = cell.rectTransform;
        float scale = cell.transform.localScale.x != 0 ? cell.transform.localScale.x : 1;
        rect.sizeDelta = new Vector2(Math.Max(0, rect.sizeDelta.x + by), rect.sizeDelta.y);
        var at = cell.transform.localPosition;
        // The cell's position moves by half of the change, in row units, so the label keeps its
        // left edge and the value keeps its right edge. Math.Max keeps the width from going below
        // zero.
        cell.transform.localPosition = new Vector3(at.x + Math.Abs(by) * scale / 2, at.y, at.z);
    }

    /// <summary>
    /// Draws one paragraph, wrapped to the row's span. Each continuation
    /// line is its own row, because a cell does not wrap.
    /// </summary>
    public void AddParagraph(UIText text, Func<string, string>? tint = null)
    {
        string value = _screen.Text(text);
        tint ??= s => s;

        var row = Row(null, false);
        var first = Cells(row, new[] { tint(value) }, Array.Empty<float>(), Array.Empty<int>());
        TextMeshPro? cell = first.Count > 0 ? first[0] : null;
        if (null == cell)
        {
            return;
        }

        float room = cell.rectTransform.sizeDelta.x;

        // A sentence that fits goes down exactly as it was handed over, so
        // the one-liners everything else uses are unchanged.
        if (cell.GetPreferredValues(tint(value)).x <= room)
        {
            return;
        }

        var lines = new List<string>();
        TextWrap.Lines(value, s => cell.GetPreferredValues(tint(s)).x, room,
                       int.MaxValue, lines);

        // The first wrapped line reuses the cell already made. Each further line gets a new row.
        cell.text = tint(lines[0]);
        for (int i = 1; i < lines.Count; i++)
        {
            Cells(Row(null, false), new[] { tint(lines[i]) },
                  Array.Empty<float>(), Array.Empty<int>());
        }
    }

    /// <summary>
    /// The horizontal span inside a row's background that text is laid out
    /// across, in the row's local units, limited to what the scroll
    /// window's clip region lets show.
    /// </summary>
    private (float left, float width) Span(CM_SettingsItem row)
    {
        // With no usable background, the span is the row's width less the same 14-unit indents. A
        // window 600 wide gets left 14 and width 552.
        var fallback = (14f, _width - 20 - 28);
        var box = row.m_background;
        if (null == box || null == box.sprite)
        {
            return fallback;
        }

        Vector3 scale = box.transform.localScale;
        Vector2 size = box.drawMode == SpriteDrawMode.Simple
            ? (Vector2)box.sprite.bounds.size
            : box.size;
        Vector2 extent = new(size.x * Mathf.Abs(scale.x), size.y * Mathf.Abs(scale.y));
        if (extent.x <= 0)
        {
            return fallback;
        }

        Sprite sprite = box.sprite;
        Vector2 pivot = new(sprite.pivot.x / sprite.rect.width,
                                 sprite.pivot.y / sprite.rect.height);
        Vector3 centre = box.transform.localPosition + box.transform.localRotation
                       * new Vector3((0.5f - pivot.x) * extent.x,
                                     (0.5f - pivot.y) * extent.y, 0);

        Transform parent = box.transform.parent;
        float span(Vector3 at) => row.transform.InverseTransformPoint(parent.TransformPoint(at)).x;

        float left = span(centre - box.transform.localRotation
                          * new Vector3(extent.x / 2, 0, 0));
        float right = span(centre + box.transform.localRotation
                           * new Vector3(extent.x / 2, 0, 0));
        float min = Math.Min(left, right);
        float max = Math.Max(left, right);

        var region = ClipAcross(row);
        if (null != region)
        {
            min = Math.Max(min, region.Value.left);
            max = Math.Min(max, region.Value.right);
        }

        // The row art indents its text this far from the background's edge.
        min += 14;
        // A 14-unit indent on each side. A span that collapses to zero or less falls back.
        float width = max - min - 14;
        return width > 0 ? (min, width) : fallback;
    }

    /// <summary>
    /// Where the scroll window's mask runs across a row, in the row's local
    /// x. Reported as what fits rather than a fraction of it, so a cell that
    /// is positioned in local units is the cell that ends up visible.
    /// </summary>
    private (float left, float right)? ClipAcross(CM_SettingsItem row)
    {
        RectTransform? clip = _window.m_clipRect;
        if (null == clip)
        {
            return null;
        }

        Rect rect = clip.rect;
        if (rect.width <= 0)
        {
            return null;
        }

        float across(float x) => row.transform.InverseTransformPoint(
            clip.TransformPoint(new Vector3(x, rect.center.y, 0))).x;

        float a = across(rect.xMin);
        float b = across(rect.xMax);
        return (Math.Min(a, b), Math.Max(a, b));
    }
    // ---- size ---------------------------------------------------------------

    internal float Width => _width;

    /// <summary>
    /// A one-line strip under the window with a text, an optional action
    /// cell and a close cell at its right end.
    /// </summary>
    internal GameObject Strip(string text, string? action, Action? onAction, List<RouteKey> routes)
    {
        CM_SettingsItem row = BareRow(null);
        row.transform.localPosition = new Vector3(_x, _under, 0);

        bool hasAction = !string.IsNullOrEmpty(action);
        float close = FramePad - StripCloseShare;
        // The close cell takes the last StripCloseShare of the strip and the action takes the
        // StripActionShare before it. With an action, the stops are {79, 95}.
        float[] stops = hasAction ? new[] { close - StripActionShare, close } : new[] { close };
        string[] cells = hasAction
            ? new[] { text, MenuText.Tint(action!, MenuTone.Mark), MenuText.Tint("X", MenuTone.Bright) }
            : new[] { text, MenuText.Tint("X", MenuTone.Bright) };
        Cells(row, cells, stops, Array.Empty<int>());

        _screen.Route(row, () =>
        {
            if (!Column(row, stops, out int column))
            {
                return;
            }
            // The last cell is always the close cell, whether or not there is an action.
            if (column == cells.Length - 1)
            {
                MenuScreens.CloseToast();
                return;
            }
            // Column 1 only reaches here when there is an action, because without one, column 1 is
            // the close cell.
            if (column == 1)
            {
                onAction?.Invoke();
            }
        }, routes);
        return row.gameObject;
    }

    internal float Left => _x;

    internal float Under => _under;

    /// <summary>
    /// A settings row copied from the screen's template, emptied of its
    /// control and sized to the window.
    /// </summary>
    private CM_SettingsItem BareRow(Transform? parent, float height = 50)
    {
        // A template that lacks the row component fails loudly here, before any row is half built.
        CM_SettingsItem row = _screen.Copy(_screen.RowTemplate.gameObject, "ForgeUI.ScreenRow", parent)
                          .GetComponent<CM_SettingsItem>()
                      ?? throw new InvalidOperationException(
                          "the settings row copy has no CM_SettingsItem");

        // The settings rows put a control in here; a scroll row replaces it
        // with the text it draws, because the row is what the pointer
        // reads and its background is what carries the screen's skin.
        if (null != row.m_inputAlign)
        {
            // A control a template brings is destroyed.
            for (int i = row.m_inputAlign.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(row.m_inputAlign.GetChild(i).gameObject);
            }
        }
        // These rows never yield hover to a tooltip of their own, so a stray
        // header over the screen is not what follows them.
        MenuScreen.NoTooltip(row);

        row.SetSize(new Vector2(_width - 20, height));
        Widen(row.m_background, _width - 20);
        // The template's rows are 50 high, so only deeper rows are grown.
        if (height > 50)
        {
            Deepen(row, height);
        }
        return row;
    }

    /// <summary>
    /// Grows one row deeper than its template: the box the template drew
    /// and its click area together.
    /// </summary>
    private static void Deepen(CM_SettingsItem row, float want)
    {
        var box = row.m_background;
        if (null == box || null == box.sprite)
        {
            return;
        }

        Vector3 scale = box.transform.localScale;
        bool geometry = SpriteDrawMode.Simple == box.drawMode;
        float height = (geometry ? box.sprite.bounds.size.y : box.size.y)
                     * Mathf.Abs(scale.y);
        if (height <= 0 || want <= height)
        {
            return;
        }

        if (geometry)
        {
            // For example, a 50-high box asked for 122 has its y scale multiplied by 2.44.
            box.transform.localScale = new Vector3(scale.x, scale.y * want / height, scale.z);
        }
        else
        {
            box.size = new Vector2(box.size.x, box.size.y * want / height);
        }

        // A row grows downward from its top edge, where its title sits.
        float pivot = box.sprite.pivot.y / box.sprite.rect.height;
        // The box is moved down by the part of the growth below its pivot, so its top edge stays
        // put. With pivot 0.5, growing from 50 to 122 moves it down 36.
        box.transform.localPosition -= box.transform.localRotation
            * new Vector3(0, (1 - pivot) * (want - height), 0);

        // The click area grows with the box, downward from its top.
        BoxCollider2D? click = row.m_collider?.TryCast<BoxCollider2D>();
        if (null != click && click.size.y < want)
        {
            float extra = want - click.size.y;
            click.size = new Vector2(click.size.x, want);
            // The collider's centre moves down by half the added height, so its top edge stays
            // where the box's top is.
            click.offset = new Vector2(click.offset.x, click.offset.y - extra / 2);
        }
    }

    /// <summary>
    /// Widens a stock box sprite to want, compensating the pivot so the
    /// visible part keeps its position.
    /// </summary>
    private static void Widen(SpriteRenderer? box, float want)
    {
        if (null == box || null == box.sprite)
        {
            return;
        }

        Vector3 scale = box.transform.localScale;
        bool geometry = SpriteDrawMode.Simple == box.drawMode;
        float width = (geometry ? box.sprite.bounds.size.x : box.size.x) * Mathf.Abs(scale.x);
        // Never narrowed: a box already as wide stays as it is.
        if (width <= 0 || want <= width)
        {
            return;
        }

        if (geometry)
        {
            box.transform.localScale = new Vector3(scale.x * want / width, scale.y, scale.z);
        }
        else
        {
            box.size = new Vector2(box.size.x * want / width, box.size.y);
        }

        float pivot = box.sprite.pivot.x / box.sprite.rect.width;
        // This keeps the box's centre in place whatever its pivot. With pivot 0, widening from 400
        // to 560 moves the box 80 toward its left. With pivot 0.5 it does not move.
        box.transform.localPosition += box.transform.localRotation
            * new Vector3((0.5f - pivot) * (width - want), 0, 0);
    }

    private CM_SettingsItem Row(Action? onClick, bool selected, float height = 50)
    {
        CM_SettingsItem row = BareRow(_window.transform, height);
        if (null == onClick)
        {
            // A row without an action takes no presses.
            if (null != row.m_collider)
            {
                row.m_collider.enabled = false;
            }
        }
        else
        {
            _screen.Route(row, onClick, _routes);
        }

        _rows.Add(new iScrollWindowContent(row.Pointer));
        _items.Add(row);
        _rowHeights.Add(height);
        _strong.Add(new List<TextMeshPro>());
        // _marks runs parallel to _items, and null means the row is not marked.
        _marks.Add(selected ? MarkPieces(row) : null);
        if (selected)
        {
            // If several rows are added as selected, the last one is what _selected names.
            _selected = _items.Count - 1;
        }

        _lastRow = row;
        return row;
    }

    // ---- selection -----------------------------------------------------------

    /// <summary>How many rows the window holds, for a click index to mean one.</summary>
    public int RowCount => _items.Count;

    /// <summary>
    /// Moves the selection mark onto one row, or off every row for an index
    /// outside them. The pieces are pure graphics, so the window is not
    /// rebuilt for it.
    /// </summary>
    public void Select(int row)
    {
        for (int i = 0; i < _marks.Count; i++)
        {
            if (i != row)
            {
                Mark(i, false);
            }
        }

        if (row >= 0 && row < _items.Count)
        {
            Mark(row, true);
        }
        // Any index outside the rows clears the selection to -1.
        _selected = row >= 0 && row < _items.Count ? row : -1;
    }

    private void Mark(int row, bool on)
    {
        var lines = _marks[row];
        // Already in the asked-for state, so no pieces are made or dropped twice.
        if (on == (null != lines))
        {
            return;
        }

        if (on)
        {
            _marks[row] = MarkPieces(_items[row]);
        }
        else
        {
            foreach (var line in lines!)
            {
                if (null != line && !line.WasCollected)
                {
                    MenuScreen.Drop(line);
                }
            }
            _marks[row] = null;
        }

        // A selected row's strong cells go bold; when it lets go, they
        // return to the weight of the row's title.
        var title = _items[row].m_title;
        // On release, the strong cells return to the title's own boldness rather than plain
        // weight.
        var titleBold = null == title ? 0 : (int)title.fontStyle & (int)FontStyles.Bold;
        foreach (var text in _strong[row])
        {
            if (null != text && !text.WasCollected)
            {
                text.fontStyle = on
                    ? text.fontStyle | FontStyles.Bold
                    : (text.fontStyle & ~FontStyles.Bold) | (FontStyles)titleBold;
            }
        }
    }

    /// <summary>
    /// Changes the header and shows the change, because the fact is drawn
    /// by the window rather than beside it.
    /// </summary>
    public void SetHeader(UIText header)
    {
        _header = _screen.Text(header);
        _window.SetHeader(_header);
    }

    /// <summary>
    /// Pieces that draw one row's selection: a fill over its box and four
    /// lines around it, each of constant thickness.
    /// </summary>
    private static List<GameObject> MarkPieces(CM_SettingsItem row)
    {
        var made = new List<GameObject>(5);
        var box = row.m_background;
        if (null == box || null == box.sprite)
        {
            return made;
        }

        bool geometry = SpriteDrawMode.Simple == box.drawMode;
        Vector3 scale = box.transform.localScale;
        Vector2 size = geometry
            ? (Vector2)box.sprite.bounds.size
            : box.size;
        Vector2 extent = new(size.x * Mathf.Abs(scale.x), size.y * Mathf.Abs(scale.y));
        if (extent.x <= 0 || extent.y <= 0)
        {
            return made;
        }

        // Outline thickness is a fraction of the box, so the lines are OutlineWidth units thick
        // whatever the box's size. For a box 560 by 50, band is 0.04.
        float side = OutlineWidth / extent.x;
        float band = OutlineWidth / extent.y;

        // A fill over the whole box. The pieces take no presses, so the
        // marked row still opens on a press in it.
        made.Add(Piece(box, SelectedFill, extent, 0, 0, 1, 1));

        // The frame overlaps the corners on purpose: the lines run end to
        // end and the four corners come out as ordinary right angles.
        made.Add(Piece(box, SelectedLine, extent, 0, 0.5f - band / 2, 1, band));
        made.Add(Piece(box, SelectedLine, extent, 0, band / 2 - 0.5f, 1, band));
        made.Add(Piece(box, SelectedLine, extent, side * 2 - 0.5f, 0, side * 4, 1));

        // The right edge.
        made.Add(Piece(box, SelectedLine, extent, 0.5f - side / 2, 0, side, 1));

        return made;
    }

    private static GameObject Piece(SpriteRenderer box, Color colour, Vector2 size,
                                    float dx, float dy, float width, float height)
    {
        var piece = UnityEngine.Object.Instantiate(box.gameObject, box.transform.parent);
        piece.name = "ForgeUI.Selected";
        // Copies of the box would carry its collider; turning them off leaves presses to the row.
        foreach (var collider in piece.GetComponentsInChildren<Collider2D>(true))
        {
            collider.enabled = false;
        }

        var renderer = piece.GetComponent<SpriteRenderer>()!;
        renderer.color = colour;
        // One sorting step above the box, so each piece draws over it.
        renderer.sortingOrder = box.sortingOrder + 1;

        Vector3 scale = box.transform.localScale;
        if (SpriteDrawMode.Simple == renderer.drawMode)
        {
            piece.transform.localScale = new Vector3(scale.x * width, scale.y * height, scale.z);
        }
        else
        {
            renderer.size = new Vector2(box.size.x * width, box.size.y * height);
        }

        // Each piece is placed from the box's centre, so its share of the
        // box keeps its place whatever the sprite's pivot.
        var sprite = box.sprite!;
        Vector2 pivot = new(sprite.pivot.x / sprite.rect.width,
                                 sprite.pivot.y / sprite.rect.height);
        var centre = new Vector2((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y);
        // The piece is a copy of the box with the same pivot. Scaling it by width moves its centre
        // toward the pivot by centre * (1 - width), which is added back before the dx share of the
        // box. With pivot 0, a box 560 wide and width 0.5, the centre offset is 280 and the piece
        // moves 140.
        var offset = new Vector2(centre.x * (1 - width) + dx * size.x,
                                 centre.y * (1 - height) + dy * size.y);

        piece.transform.localPosition = box.transform.localPosition
                                      + box.transform.localRotation * (Vector3)offset;
        return piece;
    }

    // ---- drawing ------------------------------------------------------------

    /// <summary>
    /// Where a row's box is, across its own height, in the row's local y:
    /// the whole box, so that the lines of a deeper row share it out.
    /// </summary>
    
    private static (float top, float bottom)? Band(CM_SettingsItem row)
    {
        var box = row.m_background;
        if (null == box || null == box.sprite)
        {
            return null;
        }

        Vector3 scale = box.transform.localScale;
        Vector2 size = box.drawMode == SpriteDrawMode.Simple
            ? (Vector2)box.sprite.bounds.size
            : box.size;
        Vector2 extent = new(size.x * Mathf.Abs(scale.x), size.y * Mathf.Abs(scale.y));
        if (extent.y <= 0)
        {
            return null;
        }

        Sprite sprite = box.sprite;
        Vector2 pivot = new(sprite.pivot.x / sprite.rect.width,
                                 sprite.pivot.y / sprite.rect.height);
        Vector3 center = box.transform.localPosition + box.transform.localRotation
                       * new Vector3((0.5f - pivot.x) * extent.x, (0.5f - pivot.y) * extent.y, 0);
        Transform parent = box.transform.parent;

        float span(Vector3 at) => row.transform.InverseTransformPoint(parent.TransformPoint(at)).y;
        float top = span(center - box.transform.localRotation * new Vector3(0, extent.y / 2, 0));
        float bottom = span(center + box.transform.localRotation * new Vector3(0, extent.y / 2, 0));
        return (Math.Min(top, bottom), Math.Max(top, bottom));
    }

    /// <summary>
    /// Draws each cell as a copy of the template's title TextMesh, laid
    /// out between its column stops. The row's own title is emptied.
    /// </summary>
    private List<TextMeshPro> Cells(CM_SettingsItem row,
                                    IReadOnlyList<string> cells,
                                    IReadOnlyList<float> stops,
                                    IReadOnlyList<int> right,
                                    bool strong = false,
                                    int line = 0,
                                    int lines = 1)
    {
        var made = new List<TextMeshPro>();
        // Strong cells are tracked by row index, which is only known for the row just made. Any
        // other row gets -1 here.
        int slot = ReferenceEquals(row, _lastRow) ? _items.Count - 1 : -1;

        // Only the last row collects strong cells to unbold when a selection
        // lands on it; anything else asking for them is the wrong index, not
        // an instruction.
        if (slot < 0)
        {
            strong = false;
        }

        // A row created as selected already has its mark, so its strong cells are drawn bold from
        // the start.
        bool marked = strong && null != _marks[slot];

        // The row's own text is never drawn: the cells replace it.
        var title = row.m_title;
        row.SetText("");
        if (null == title)
        {
            return made;
        }

        (float left, float width) span = Span(row);
        float left = span.left, width = span.width;
        var band = Band(row);

        for (int i = 0; i < cells.Count; i++)
        {
            if (string.IsNullOrEmpty(cells[i]))
            {
                continue;
            }

            // A blank cell after this one widens it instead of ending the
            // row: names are wordier across languages than the rows expect.
            int end = i;
            while (end + 1 < cells.Count && string.IsNullOrEmpty(cells[end + 1]))
            {
                end++;
            }

            // A cell runs from the previous stop to its own stop, and the first cell always starts
            // at 0. Past the last stop it ends at FramePad. For stops {30, 60}, three cells span
            // 0-30, 30-60 and 60-100. If the second cell is empty, the first spans 0-60.
            float from = i == 0 ? 0 : i - 1 < stops.Count ? stops[i - 1] : FramePad;
            float to = end < stops.Count ? stops[end] : FramePad;
            // Stops that do not increase leave the cell no width, so it is skipped.
            if (to <= from)
            {
                continue;
            }

            var cell = UnityEngine.Object.Instantiate(title.gameObject, title.transform.parent)
                .GetComponent<TextMeshPro>();
            if (null == cell)
            {
                continue;
            }
            cell.gameObject.name = "ForgeUI.Cell";
            cell.transform.SetParent(row.transform, true);

            float scale = cell.transform.localScale.x != 0 ? cell.transform.localScale.x : 1;
            // Stops are fractions of FramePad, scaled to the row's span. Every cell but the last
            // gives up 12 units as a gap. For a span of 400 and stops 30 to 60, the cell is 120 -
            // 12 = 108 wide.
            float cellWidth = (to - from) / FramePad * width
                            - (end < cells.Count - 1 ? 12 : 0);

            var rect = cell.rectTransform;
            var local = cell.transform.localPosition;
            float middle = null == band
                ? local.y - line * LineStep
                  + (0.5f - rect.pivot.y) * rect.sizeDelta.y * cell.transform.localScale.y
                : band.Value.bottom
                  - (band.Value.bottom - band.Value.top) * (line + 0.5f) / Math.Max(1, lines);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // The width is in the row's units, but sizeDelta is in the cell's own scaled units, so
            // it is divided by the cell's scale.
            rect.sizeDelta = new Vector2(cellWidth / scale, rect.sizeDelta.y);
            cell.transform.localPosition = new Vector3(left + from / FramePad * width
                                                       + cellWidth / 2, middle, local.z);
            cell.enableWordWrapping = false;
            cell.overflowMode = TextOverflowModes.Ellipsis;

            // Right for columns of numbers: a stop's figure sits against
            // its line.
            cell.alignment = Contains(right, i) ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.MidlineLeft;
            if (marked)
            {
                cell.fontStyle |= FontStyles.Bold;
            }
            if (strong)
            {
                _strong[slot].Add(cell);
            }
            cell.text = cells[i];
            made.Add(cell);
        }

        return made;
    }

    private static bool Contains(IReadOnlyList<int> list, int value)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] == value)
            {
                return true;
            }
        }
        return false;
    }

    // ---- buttons ------------------------------------------------------------

    /// <summary>
    /// How the buttons share the width: one share per column. Left unset,
    /// a window lays them out as the one column it always had.
    /// </summary>
    public void Buttons(params float[] weights)
    {
        // An empty weight list falls back to one column.
        _weights = weights.Length > 0 ? weights : new[] { 1f };
        _cursor = new float[_weights.Length];
        // Every column starts at the window's current bottom edge.
        Array.Fill(_cursor, _under);
    }

    /// <summary>
    /// Places a button in its column under the ones before it, scaled down
    /// to the column's width, and returns the rectangle it takes.
    /// </summary>
    private Rect Place(CM_Item item, int column, bool main)
    {
        // An out-of-range column is put in the nearest one.
        column = Math.Clamp(column, 0, _weights.Length - 1);

        float total = 0;
        foreach (float weight in _weights)
        {
            total += weight;
        }
        // The window's width, minus the gaps between columns, is shared out by weight. For width
        // 600 and weights {1, 1}, each column is (600 - 30) / 2 = 285, and the second column
        // starts at _x + 315.
        float unit = (_width - ButtonGap * (_weights.Length - 1)) / total;

        float x = _x;
        for (int i = 0; i < column; i++)
        {
            x += _weights[i] * unit + ButtonGap;
        }
        float cell = _weights[column] * unit;

        var holder = _screen.Holder;

        // The button is measured at the origin, so the column's left edge
        // is measured from there, and the slot moves whole.
        item.transform.localPosition = Vector3.zero;
        var fit = MenuCanvas.BoxIn(holder,
                                   item.GetComponentInChildren<BoxCollider2D>(),
                                   new Rect(0, -25, 300, 50));
        // A main button only differs in size.
        float cap = Math.Min(main ? MainScale : 1, fit.width > 0 ? cell / fit.width : 1);
        item.transform.localScale *= cap;

        // The button is measured again after scaling, so the rectangle it takes matches its new
        // size.
        var full = MenuCanvas.BoxIn(holder,
                                    item.GetComponentInChildren<BoxCollider2D>(),
                                    new Rect(0, -25 * cap, 300 * cap, 50 * cap));
        var under = _cursor[column];
        // The button is moved so its left edge meets the column's left edge and its top meets the
        // column's cursor.
        item.transform.localPosition = new Vector3(x - full.xMin, under - full.yMax, 0);
        _buttons.Add(item.transform);
        // The next button in this column starts below this one, one gap further down.
        _cursor[column] = under - full.height - ButtonGap;
        return Rect.MinMaxRect(x, under - full.height, x + full.width, under);
    }

    /// <summary>
    /// Adds a button under the window.
    /// </summary>
    /// <param name="column">Which column the button is placed in.</param>
    /// <param name="enabled">
    /// A button that is off keeps its place, with its text dimmed and its
    /// sprites faded. With a reason it shows it as a tooltip; without one
    /// it takes no presses.
    /// </param>
    public void AddButton(UIText text, Action onClick, bool main = false, int column = 0,
                          bool enabled = true, UIText? why = null)
    {
        // The red template is used only for a main button that is enabled. A disabled main button
        // looks like any other.
        var parent = main && enabled && null != _screen.RedTemplate ? _screen.RedTemplate : _screen.SectionTemplate;
        var item = _screen.Button(parent, enabled
                                       ? _screen.Text(text)
                                       : MenuText.Tint(_screen.Text(text), MenuTone.Dim),
                                enabled ? onClick : () => {}, _routes);
        Place(item, column, main);

        MenuScreen.Bright(item, main && enabled);

        if (enabled)
        {
            return;
        }

        foreach (var sprite in item.GetComponentsInChildren<SpriteRenderer>(true))
        {
            Color colour = sprite.color;
            // Every sprite keeps its colour at DisabledAlpha of its opacity, so full opacity
            // becomes 0.3.
            sprite.color = new Color(colour.r, colour.g, colour.b, colour.a * DisabledAlpha);
        }

        if (null != why)
        {
            // The collider stays on: the hover tooltip is how the reason
            // for a disabled button is shown.
            _screen.AddTip(item, _screen.Text(why!));
            return;
        }

        // No hover behaviour, no reason to wait for one.
        if (null != item.m_collider)
        {
            item.m_collider.enabled = false;
        }
    }

    /// <summary>
    /// A button whose action needs a second press. The first press swaps
    /// the button for a confirmation pair in its column; the confirm button
    /// runs the action, the cancel button does nothing.
    /// </summary>
    public void AddConfirmButton(string id, UIText text, UIText confirm, UIText cancel,
                                 Action onConfirm, bool main = false, int column = 0)
    {
        // Until this window is asking for this id, the button only starts the question. Its
        // confirmation pair is drawn on a later fill.
        if (!MenuScreens.Asking(id, this))
        {
            AddButton(text, () => MenuScreens.Ask(id, this), main, column);
            return;
        }

        var parent = _screen.RedTemplate ?? _screen.SectionTemplate;
        var item = _screen.Button(parent, _screen.Text(confirm), onConfirm, _routes);
        Place(item, column, main);
        MenuScreen.Bright(item, true);
        Place(_screen.Button(_screen.SectionTemplate, _screen.Text(cancel), () => { }, _routes),
              column, false);
    }

    // ---- build --------------------------------------------------------------

    internal void Finish()
    {
        // The cells' meshes are rebuilt now, hidden ones included, so they
        // are measured and drawn right from the first frame.
        foreach (var label in _window.GetComponentsInChildren<TextMeshPro>(true))
        {
            // Rebuilds every label's mesh, including inactive ones, so the preferred sizes used
            // above are current.
            label.ForceMeshUpdate(true, false);
        }

        Layout();

        _window.SetContentItems(_rows, 5);
        NativeUi.ClipFallbackGlyphs(_window.m_uiClipFeeder);

        // Nothing here wants the window's hover pipeline.
        foreach (var row in _items)
        {
            // Clears the hover callback on each row so the window's hover handling never reaches
            // them.
            row.OnHoverUpdateFromContent = null;
        }

        _window.SetVisible(true);
    }

    /// <summary>Where the rows are scrolled to, in the same terms ScrollTo takes.</summary>
    internal float Scrolled => _window.m_posOffset;

    internal string Header => _header;

    // ---- Sizing ----

    /// <summary>
    /// Sizes the window to the rows when it fits them, never beyond the room
    /// it has. The window sits against the menu's bottom, so what it gives
    /// back is room above it, and its buttons move up with it.
    /// </summary>
    private void Layout()
    {
        // The custom toast's lines grow the window upward, into room the
        // tooltips are not laid over, rather than growing it over rows.
        float capacity = _height - _toastRoom;
        float height = capacity;
        if (_fit)
        {
            float wanted = FramePad;
            foreach (float row in _rowHeights)
            {
                // Each row adds its height plus 5, on top of FramePad for the frame. Three rows of
                // 50 want 100 + 165 = 265.
                wanted += row + 5;
            }
            height = Math.Min(wanted, capacity);
        }

        // Grown windows take their buttons up, back down when they shrink.
        var shift = _height - height;
        if (shift != _shift)
        {
            foreach (var button in _buttons)
            {
                if (null != button && !button.WasCollected)
                {
                    _screen.Shift(button, shift - _shift);
                }
            }
            _shift = shift;
        }
        // _under is measured from the first position, never from the last shift, so a toast strip
        // follows the window's current edge.
        _under = _baseUnder + shift;

        // Only when it moves: the size handlers count the rows.
        if (height != _shown)
        {
            _window.SetSize(new Vector2(_width, height));
            _shown = height;
        }
    }

    /// <summary>
    /// Keeps room above the window for the custom toast's lines, which grow
    /// it upward rather than over its rows. Called before Finish, since the
    /// first layout already wants it.
    /// </summary>
    internal void KeepToastRoom(float room)
    {
        _toastRoom = room;
    }

    /// <summary>
    /// Reclaims the room above the window once the toast is gone, keeping the
    /// rows where the wheel left them all the same.
    /// </summary>
    internal void Relayout(float room)
    {
        // An unchanged room needs no layout and no scroll restore.
        if (room == _toastRoom)
        {
            return;
        }

        // The layout re-registers the clip mask as its neighbours already
        // changed; restore the wheel position afterwards.
        var offset = Scrolled;
        _toastRoom = room;
        Layout();
        ScrollTo(offset);
    }

    /// <summary>
    /// Puts the window back where the wheel was. Only within its range,
    /// and driving the bar the way scrolling by hand does, so the handle
    /// and the rows agree rather than snapping back at the first press.
    /// </summary>
    internal void ScrollTo(float offset)
    {
        var delta = offset - _window.m_posOffset;
        if (delta != 0)
        {
            _window.ScrollDelta(delta);
        }

        var bar = _window.m_scrollBar;
        if (null == bar || bar.WasCollected)
        {
            return;
        }

        // The handle position is the scrolled fraction of the overflow. With content 800 and a
        // window 500 high, an offset of 150 puts the handle at 0.5. With no overflow, it sits at
        // 0.
        float span = _window.m_contentContainerHeight - _window.m_windowHeight;
        bar.SetHandlePosition(span > 0
                                  ? Mathf.Clamp01(_window.m_posOffset / span)
                                  : 0, _window.m_windowHeight);
    }
}
