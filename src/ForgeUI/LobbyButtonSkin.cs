/*
 * Replaces the look of a lobby scroll item with a button drawn on its own canvas. `On` blanks and
 * disables the item's text labels, hides the original visuals, and builds a `MenuCanvas` one order
 * above the item from its first sprite and label. It also records the item's box. `Shape`
 * recomputes the drawn box from that full box. `Draw` repaints the whole button between `Begin`
 * and `End` each time it is called, so a `Shape` call only shows on the next `Draw`.
 */
using System;
using UnityEngine;

namespace ForgeUI;

internal sealed class LobbyButtonSkin
{
    private static readonly Color Plate = new(0.03f, 0.04f, 0.047f, 0.86f);
    private static readonly Color PlateHover = new(0.09f, 0.115f, 0.13f, 0.92f);

    private readonly MenuCanvas _canvas;
    private readonly Rect _full;
    private Rect _box;

    private LobbyButtonSkin(MenuCanvas canvas, Rect box)
    {
        _canvas = canvas;
        _full = _box = box;
    }

    /// <summary>
    /// The width is `share` of the full width, anchored at the left edge, and the height is
    /// `squash` of the full height, kept on the same vertical centre; for a 450x55 box, share 0.5
    /// and squash 0.8 give a 225x44 box. It is always derived from `_full`, so repeated calls do
    /// not compound.
    /// </summary>
    internal void Shape(float share, float squash)
    {
        float height = RectReads.Height(_full) * squash;
        _box = new Rect(RectReads.XMin(_full), RectReads.CenterY(_full) - height / 2f,
            RectReads.Width(_full) * share, height);
    }

    internal static LobbyButtonSkin? On(CellMenu.CM_LobbyScrollItem item)
    {
        var sprites = item.GetComponentsInChildren<SpriteRenderer>(true);
        var labels = item.GetComponentsInChildren<TMPro.TextMeshPro>(true);
        // Returns null after logging when there is nothing to copy a sprite or font from, leaving
        // the item's own look in place.
        if (sprites.Length == 0 || labels.Length == 0)
        {
            Plugin.Error("ui-lobby-button-copy-has-no-sprite", "A lobby button copy has no sprite or text to draw "
                + "with; it shows as the APPAREL button.");
            return null;
        }

        // One order above the item's topmost renderer so the new canvas draws over it.
        int order = MenuCanvas.TopOrder(item) + 1;
        var box = MenuCanvas.BoxIn(item.transform, item.m_collider ?? item.GetComponent<BoxCollider2D>()!,
            new Rect(-225f, -27.5f, 450f, 55f));
        var canvas = new MenuCanvas(item.transform, "ForgeUI.ButtonLook", sprites[0], labels[0], order);
        // Every label is emptied and disabled, so only the canvas text remains visible.
        foreach (var label in labels)
        {
            NativeUi.SetText(label, "");
            label.enabled = false;
        }

        canvas.VeilOriginals();
        return new LobbyButtonSkin(canvas, box);
    }

    internal void Draw(string title, string? note, bool hover, string? tip)
    {
        var box = _box;
        float height = RectReads.Height(box);
        // The corner cut is 26% of the height, capped at 14; a height of 40 gives 10.4, and a
        // height of 55 gives 14.
        float cut = Math.Min(14f, height * 0.26f);
        var c = _canvas;
        c.Begin();
        c.Plate(box, cut, hover ? PlateHover : Plate);
        c.Frame(box, cut, hover ? MenuLook.Line : MenuLook.Faded(MenuLook.Line, 0.92f));
        c.Picture(UIKitSprites.CornerBand,
            new Rect(RectReads.XMin(box), RectReads.YMax(box) - 2f * cut, 2f * cut, 2f * cut), MenuLook.Line);

        float noteWidth = 0f;
        if (!string.IsNullOrEmpty(note))
        {
            // Worked case for a 450x55 box with a note 60 wide: the reserve is max(60+16.5+22, 28)
            // = 98.5, so the room is 450 - 197 = 253.
            float width = c.TextWidth(note, height * 0.34f);
            // The note is drawn only when it is narrow enough and still leaves the title room at its full size;
            // otherwise the title takes the whole width.
            float room = RectReads.Width(box) - 2f * Math.Max(width + height * 0.3f + height * 0.4f, 2f * cut);
            if (width <= RectReads.Width(box) * 0.3f && c.TextWidth(title, height * 0.5f) <= room)
            {
                // `Text` returns the drawn width, and 0.3 of the height is added as a gap before
                // the title.
                noteWidth = c.Text(note, RectReads.XMax(box) - height * 0.4f, RectReads.CenterY(box), height * 0.34f,
                    MenuLook.Dim, HudAlign.Right, RectReads.Width(box) * 0.3f, false, true) + height * 0.3f;
            }
        }

        // The same width is reserved on both sides so the centred title never runs under the note;
        // with no note and a height of 55 this is 450 - 2*max(22, 28) = 394.
        float availableTitle = RectReads.Width(box) - 2f * Math.Max(noteWidth + height * 0.4f, 2f * cut);
        c.Text(title, RectReads.CenterX(box), RectReads.CenterY(box), height * 0.5f, MenuLook.Line,
            HudAlign.Centre, availableTitle, false, true);
        if (tip != null)
        {
            // The tooltip gets a region three box widths wide, starting one width to the left,
            // four heights below the box and nine heights tall.
            MenuTooltip.Draw(c, box, tip, height * 0.36f,
                new Rect(RectReads.XMin(box) - RectReads.Width(box), RectReads.YMin(box) - 4f * height,
                    3f * RectReads.Width(box), 9f * height));
        }

        c.End();
    }
}
