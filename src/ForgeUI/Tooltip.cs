using CellMenu;
using System;
using UnityEngine;

namespace ForgeUI;

/// Draws a menu item's tooltip on a canvas, in a box sized to the text it holds.
internal static class MenuTooltip
{
    /// A line is this many text sizes wide at the most before the text breaks over more lines.
    private const float MaxLine = 30f;

    /// <summary>
    /// Nearly opaque, so the item under the tooltip barely shows through.
    /// </summary>
    private static readonly Color Box = new(0.03f, 0.04f, 0.047f, 0.94f);

    /// Draws a tooltip by a rectangle, within bounds.
    internal static void Draw(MenuCanvas canvas, Rect anchor, string text, float size, Rect bounds)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        float pad = size * 0.6f;
        // Narrow bounds still allow four text sizes per line.
        float lineLimit = Math.Max(size * 4f, bounds.Width() - 2f * pad);
        // For example, size 10 in bounds 400 wide gives pad 6, lineLimit 388, maxLine 300.
        float maxLine = Math.Min(lineLimit, size * MaxLine);
        float widest = canvas.TextWidth(text, size);
        bool wraps = widest > maxLine;

        // Text that breaks is given a line width of its own, no wider than the longest line allowed.
        float per = wraps ? Math.Min(maxLine, widest * 0.6f) : widest;
        float wide = per + 2f * pad;

        // Wrapped text gets a box height measured from the number of lines it breaks into.
        float lines = wraps ? MathF.Ceiling(widest / per) : 1f;
        float high = wraps ? size * (1.4f * lines + 0.3f) : size * 1.7f;

        // It is placed against the item itself.
        (float cx, float cy) = TooltipLayout.Place(
            anchor.CenterX(), anchor.CenterY(), anchor.Height() / 2f,
            wide, high, size * 0.4f,
            bounds.CenterX(), bounds.CenterY(), bounds.Width() / 2f, bounds.Height() / 2f,
            out _);
        Rect box = new(cx - wide / 2f, cy - high / 2f, wide, high);
        // Corners are sized from at most a one-line height, so wrapped boxes get the same
        // rounding.
        float corner = Math.Min(high, size * 1.7f) * 0.22f;
        canvas.Plate(box, corner, Box);
        canvas.Frame(box, corner, MenuLook.LineDim);
        if (wraps)
        {
            canvas.Paragraph(text, new Rect(cx - per / 2f, cy - high / 2f + size * 0.25f, per, high - size * 0.5f),
                size, MenuLook.Text, false);
        }
        else
        {
            canvas.Text(text, cx, cy, size, MenuLook.Text, HudAlign.Centre, lineLimit,
                false, true);
        }
    }
}

/// One menu item's tooltip overlay, drawn on a canvas of its own above the item.
internal sealed class MenuItemTooltip
{
    private readonly MenuCanvas _canvas;
    private readonly Rect _box;
    private readonly Rect _bounds;
    private string _shown;

    private MenuItemTooltip(MenuCanvas canvas, Rect box, Rect bounds)
    {
        _canvas = canvas;
        _box = box;
        _bounds = bounds;
    }

    /// An overlay on an item's own drawing, or null where the item has no sprite or text to draw it with. bounds gives,
    /// from the item's box, the area the tooltip is to keep within.
    internal static MenuItemTooltip On(CM_Item item, System.Func<Rect, Rect> bounds)
    {
        SpriteRenderer sprite = item.GetComponentInChildren<SpriteRenderer>(true);
        TMPro.TextMeshPro text = item.GetComponentInChildren<TMPro.TextMeshPro>(true);
        if (sprite == null || text == null)
        {
            Plugin.Error("ui-menu-bar-button-has-no-sprite",
                "Menu item '" + item.gameObject.name + "' has no sprite or text to draw a tooltip with; it shows none.");

            return null;
        }

        Rect box = MenuCanvas.BoxIn(item.transform, item.GetComponent<BoxCollider2D>() ?? item.GetComponentInChildren<BoxCollider2D>(true),
            new Rect(0f, -20f, 160f, 40f));
        // Drawn five orders above the item's top renderer, so the tooltip covers the item.
        var canvas = new MenuCanvas(item.transform, "ForgeUI.ItemTooltip", sprite, text, MenuCanvas.TopOrder(item) + 5);

        return new MenuItemTooltip(canvas, box, bounds(box));
    }

    /// Draws this frame's tooltip; the same text as last frame is left alone, and it is drawn only when hovering.
    internal void Show(string text, bool hover)
    {
        // Leaving hover gives null. That differs from the shown text, so one more pass clears the
        // tooltip.
        string wanted = hover && !string.IsNullOrEmpty(text) ? text : null;
        if (wanted == _shown || !_canvas.Alive)
        {
            return;
        }

        _shown = wanted;
        // Begin and End with nothing drawn between them leave the canvas empty.
        _canvas.Begin();
        if (wanted != null)
        {
            MenuTooltip.Draw(_canvas, _box, wanted, _box.Height() * 0.42f, _bounds);
        }

        _canvas.End();
    }

    internal void Destroy() => _canvas.Destroy();
}
