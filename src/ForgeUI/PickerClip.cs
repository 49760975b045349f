using CellMenu;
using UnityEngine;

namespace ForgeUI
{
    /// <summary>
    /// Hands the picker rows to the card list's window, which clips them, and shares the
    /// small helpers the picker skins use.
    /// </summary>
    internal static class PickerSkin
    {
        static bool _clipFailed;

        internal static void Clip(CM_ScrollWindow window)
        {
            // The flag is static and is never cleared, so after one failure no window is handed
            // again this session.
            if (_clipFailed) return;
            try
            {
                var feeder = window.m_uiClipFeeder;
                // A missing feeder returns without setting the flag, so a later call tries again.
                if (feeder == null) return;
                feeder.Setup(true);
                NativeUi.ClipFallbackGlyphs(feeder);
            }
            catch (System.Exception e)
            {
                _clipFailed = true;
                Plugin.Error("ui-picker-rows-could-not-be-handed", "The picker rows could not be handed to the list's clipping: " + e);
            }
        }

        /// <summary>
        /// This icon, trimmed of the pixels its own art leaves empty.
        /// </summary>
        internal static Sprite Picture(Sprite icon)
        {
            // A missing icon gives null without trimming; callers then draw a swatch or a
            // placeholder.
            if (icon == null) return null;
            return IconSilhouette.Trimmed(icon);
        }

        internal static Rect Box(Component item, Rect fallback)
        {
            // The collider on the item itself is preferred, then one on any child, inactive ones
            // included.
            return MenuCanvas.BoxIn(item.transform, item.GetComponent<BoxCollider2D>() ?? item.GetComponentInChildren<BoxCollider2D>(true), fallback);
        }
    }

    /// <summary>
    /// The custom look of one picker row: its name, icon, subtitle and how many copies are
    /// equipped.
    /// </summary>
    internal sealed class PickerRowSkin
    {
        readonly MenuCanvas _canvas;
        readonly CM_LobbyScrollItem _card;
        BoxCollider2D _box;

        PickerRowSkin(MenuCanvas canvas, CM_LobbyScrollItem card)
        {
            _canvas = canvas;
            _card = card;
        }

        internal bool Grew { get { return _canvas.TakeGrown(); } }

        internal Rect Active { get; private set; }

        /// <summary>Where the row's own parts are laid out.</summary>
        internal Transform Space { get { return _card.transform; } }

        /// <summary>
        /// Hide this row when it lies wholly outside the band between bottom and top, and
        /// report whether it has dropped below the bottom.
        /// </summary>
        internal bool Cull(float bottom, float top, out bool shown)
        {
            shown = false;
            // The collider is looked up again once the cached one has been collected by the native
            // side.
            if (_box == null || _box.WasCollected)
                _box = _card.GetComponent<BoxCollider2D>() ?? _card.GetComponentInChildren<BoxCollider2D>(true);
            // With no collider the row's visibility is left as it was and nothing counts as below.
            if (_box == null) return false;
            var t = _box.transform;
            // a and b are the world y of the collider's two horizontal edges; taking the min and
            // max keeps the band right even when the card is flipped, so lower holds the lower
            // edge and upper the upper.
            float a = t.TransformPoint(new Vector3(0, _box.offset.y - _box.size.y / 2f, 0)).y;
            float b = t.TransformPoint(new Vector3(0, _box.offset.y + _box.size.y / 2f, 0)).y;
            float lower = System.Math.Min(a, b);
            float upper = System.Math.Max(a, b);
            // The margin is 2% of the row's height: a row 100 units tall is reported as below only
            // once its lower edge is more than 2 under the bottom.
            float give = (upper - lower) * 0.02f;
            // Only a row wholly outside the band is hidden, and merely touching the bottom or top
            // already counts as outside.
            bool gone = upper <= bottom || lower >= top;
            shown = !gone;
            _canvas.Show(!gone);
            // This is worked out apart from shown, so a row still partly visible can return true:
            // with bottom 0 and the row spanning -5 to 95, it stays shown and reports that it has
            // dropped below.
            return lower < bottom - give;
        }

        /// <summary>One row, drawn as a control for hosts that lay out their own.</summary>
        internal void DrawControl(UIControl control, bool focus, bool held, float listRight)
        {
            _canvas.Begin();
            Active = MenuControlLook.Row(_canvas, RowBox(listRight), control, focus, held);
            _canvas.End();
        }

        /// <summary>
        /// The game's own row for this card, widened from the card's left edge to the list's
        /// right edge.
        /// </summary>
        Rect RowBox(float listRight)
        {
            // The fallback is 800 by 120, centred on the card.
            Rect r = PickerSkin.Box(_card, new Rect(-400f, -60f, 800f, 120f));
            Transform t = _card.transform;        var at = t.position;
            // The list's right edge is a world x; it is taken into card space at the card's own
            // height and depth.
            float edge = t.InverseTransformPoint(new Vector3(listRight, at.y, at.z)).x;
            float left = RectReads.XMin(r);
            float bottom = RectReads.YMin(r);
            float top = RectReads.YMax(r);
            // Only when the list's edge falls inside the card is the right side moved, and never
            // closer to the left than the row is tall, so the row stays at least square. With the
            // fallback box (left -400, height 120) and an edge at -300, the right side lands at
            // -280.
            if (edge < RectReads.XMax(r)) r = Rect.MinMaxRect(left, bottom, System.Math.Max(left + top - bottom, edge), top);
            return MenuCanvas.Inset(r, 2f);
        }

        internal static PickerRowSkin On(CM_LobbyScrollItem card)
        {
            var picture = card.GetComponentInChildren<SpriteRenderer>(true);
            var label = card.m_nameText ?? card.GetComponentInChildren<TMPro.TextMeshPro>(true);
            if (picture == null || label == null)
            {
                Plugin.Error("ui-picker-card-has-no-sprite", "A picker card has no sprite or text to draw its row with; it shows the game's card.");
                // A null return leaves this card without a skin.
                return null;
            }
            // One sorting order above the card's topmost renderer, so the custom row draws over
            // the game's.
            var canvas = new MenuCanvas(card.transform, "ForgeUI.Row", picture, label, MenuCanvas.TopOrder(card) + 1);
            canvas.VeilOriginals();
            return new PickerRowSkin(canvas, card);
        }

        /// <summary>
        /// One row, in the card's own shape -- name, the icon it stands for beneath it, and a
        /// tick when a copy is equipped.
        /// </summary>
        internal void DrawCard(PickerCard data, bool focus)
        {
            // The card shape reports no control box, unlike DrawControl.
            Active = default(Rect);
            Rect box = MenuCanvas.Inset(PickerSkin.Box(_card, new Rect(-170f, -115f, 340f, 230f)), 2f);
            // The corner is capped at 14 and the padding kept at least 8: a 226-tall box gives a
            // corner of about 13.6 and padding of about 10.2.
            float h = box.height, corner = System.Math.Min(14f, h * 0.06f), pad = System.Math.Max(8f, h * 0.045f);
            var c = _canvas;
            bool equipped = data.Equipped > 0;
            c.Begin();
            c.Plate(box, corner, focus ? MenuLook.Raised : MenuLook.Panel);
            c.Frame(box, corner, focus ? MenuLook.Line : (equipped ? MenuLook.Faded(MenuLook.Amber, 0.8f) : MenuLook.LineDim));
            if (equipped) c.Rect(Rect.MinMaxRect(box.xMin + 2f, box.yMin + corner, box.xMin + 6f, box.yMax - corner), MenuLook.Amber, 0f);

            float nameSize = System.Math.Min(24f, h * 0.1f);
            float subtitleSize = nameSize * 0.72f;
            // Subtitle must not be null; an empty one drops its line and the space for it.
            bool hasSubtitle = data.Subtitle.Length > 0;
            // The tile holds the rest of the card, from below its own name to the bottom.
            float tileTop = box.yMin + pad + (hasSubtitle ? subtitleSize * 1.5f : 0f) + nameSize * 1.4f;
            Rect tile = Rect.MinMaxRect(box.xMin + pad + 4f, tileTop, box.xMax - pad, box.yMax - pad);
            c.Plate(tile, corner * 0.7f, MenuLook.Bay);
            var icon = PickerSkin.Picture(data.Icon);
            if (icon != null) c.Icon(icon, MenuCanvas.Inset(tile, pad * 0.6f), Color.white);
            else if (data.Swatch is Color sw) c.Plate(MenuCanvas.Inset(tile, pad), corner * 0.6f, new Color(sw.r, sw.g, sw.b, 1f));
            else c.Rect(new Rect(tile.center.x - tile.width * 0.1f, tile.center.y - 1f, tile.width * 0.2f, 2f), MenuLook.LineDim, 0f);
            if (equipped)
            {
                float mark = System.Math.Min(30f, h * 0.13f);
                var m = new Rect(tile.xMax - mark - 6f, tile.yMax - mark - 6f, mark, mark);
                c.Plate(m, mark * 0.25f, MenuLook.Amber);
                c.Picture(UIKitSprites.Tick, MenuCanvas.Inset(m, mark * 0.15f), MenuLook.Ink);
            }
            float left = box.xMin + pad + 6f;
            float nameRight = box.xMax - pad;
            float base_ = tileTop - nameSize * 0.8f;
            // The name is placed from the tile's start, so it always sits just outside the tile.
            c.Text(data.Title, left, base_, nameSize, (focus || equipped) ? MenuLook.Line : MenuLook.Text, HudAlign.Left, nameRight - left, false, false);
            if (hasSubtitle)
            {
                c.Text(data.Subtitle, left, base_ - nameSize * 0.6f - subtitleSize * 0.75f, subtitleSize,
                    data.Accent ?? MenuLook.Dim, HudAlign.Left, nameRight - left, false, false);
            }
            c.End();
        }

        /// <summary>
        /// One row, in the game's own row art, running from the card's left edge to the
        /// list's right edge. The title takes the bar's upper line and the subtitle the one
        /// beneath it, with the count in its own badge at the right.
        /// </summary>
        internal void Draw(PickerCard data, bool focus, float listRight)
        {
            Active = default(Rect);
            Rect box = RowBox(listRight);
            float h = box.height, cy = box.center.y;

            // The plate and its accent bar.
            float corner = h * 0.12f;
            bool equipped = data.Equipped > 0;
            var c = _canvas;
            c.Begin();
            c.Plate(box, corner, focus ? MenuLook.Raised : MenuLook.Panel);
            c.Frame(box, corner, focus ? MenuLook.Line : (equipped ? MenuLook.LineMid : MenuLook.LineDim));
            c.Rect(Rect.MinMaxRect(box.xMin + 2f, box.yMin + h * 0.16f, box.xMin + (focus ? 6f : 4f), box.yMax - h * 0.16f),
                   focus ? MenuLook.Line : MenuLook.Faded(data.Accent ?? MenuLook.LineDim, 0.7f), 0f);

            // The icon sits on its own bed.
            float bed = h * 0.07f;
            // The icon bed is 1.55 times the row's height wide, so it is wider than it is tall.
            Rect icon = Rect.MinMaxRect(box.xMin + bed + 6f, box.yMin + bed, box.xMin + bed + 6f + h * 1.55f, box.yMax - bed);
            c.Plate(icon, h * 0.08f, MenuLook.Bay);
            var pic = PickerSkin.Picture(data.Icon);
            if (pic != null) c.Icon(pic, MenuCanvas.Inset(icon, h * 0.05f), Color.white);
            else if (data.Swatch is Color sw)
            {
                var well = MenuCanvas.Inset(icon, h * 0.1f);
                c.Plate(well, h * 0.08f, new Color(sw.r, sw.g, sw.b, 1f));
                c.Frame(well, h * 0.08f, focus ? MenuLook.Line : MenuLook.LineMid);
            }
            else c.Rect(new Rect(icon.center.x - icon.width * 0.15f, icon.center.y - 1f, icon.width * 0.3f, 2f), MenuLook.LineDim, 0f);

            float textLeft = icon.xMax + h * 0.2f;
            // An equipped row holds back 0.95 of its height on the right for the count badge.
            float countLeft = equipped ? box.xMax - h * 0.95f : box.xMax - h * 0.2f;
            bool hasSub = data.Subtitle.Length > 0;
            Color titleColour = (focus || equipped) ? MenuLook.Line : MenuLook.Text;
            // Measured at the same size the single-line title is drawn at.
            float titleWidth = c.TextWidth(data.Title, h * 0.3f);
            // A long name is set down the row instead of running off it.
            if (titleWidth * 0.6f > countLeft - textLeft)
                c.Paragraph(data.Title, Rect.MinMaxRect(textLeft, hasSub ? cy - h * 0.1f : box.yMin + bed, countLeft, box.yMax - bed), h * 0.22f, titleColour, false);
            else
                c.Text(data.Title, textLeft, hasSub ? cy + h * 0.13f : cy, h * 0.3f, titleColour, HudAlign.Left, countLeft - textLeft, false, true);
            if (hasSub)
            {
                float chip = h * 0.085f;
                Color colour = data.Accent ?? MenuLook.Dim;
                float subBase = cy - h * 0.22f;
                c.Rect(new Rect(textLeft, subBase - chip / 2f, chip, chip), colour, 0f);
                c.Text(data.Subtitle, textLeft + chip * 1.8f, subBase, h * 0.17f, data.Accent ?? MenuLook.Dim, HudAlign.Left, countLeft - textLeft - chip * 1.8f, false, true);
            }

            if (equipped)
            {
                // The badge ends 0.19 of the height short of the right side, inside the room held
                // back for the count.
                Rect badge = new Rect(box.xMax - h * 0.85f, cy - h * 0.22f, h * 0.66f, h * 0.44f);
                c.Plate(badge, h * 0.1f, MenuLook.Amber);
                c.Text(MenuLook.Number(data.Equipped), badge.center.x, badge.center.y, h * 0.3f, MenuLook.Ink, HudAlign.Centre, 0f, false, true);
            }
            c.End();
        }
    }

    /// <summary>
    /// The custom look of one choice the slot cards offer: its object, its name and its
    /// number, or a tick when a copy is already equipped.
    /// </summary>
    sealed class PickerSlotSkin
    {
        readonly MenuCanvas _canvas;

        PickerSlotSkin(MenuCanvas canvas) { _canvas = canvas; }

        internal static PickerSlotSkin On(CM_LobbyScrollItem slot, TMPro.TextMeshPro text)
        {
            var picture = slot.GetComponentInChildren<SpriteRenderer>(true);
            if (picture == null || text == null)
            {
                Plugin.Error("ui-picker-slot-has-no-sprite", "A picker slot has no sprite or text to draw its tile with; it shows the game's button.");
                return null;
            }
            var canvas = new MenuCanvas(slot.transform, "ForgeUI.SlotTile", picture, text, MenuCanvas.TopOrder(slot) + 1);
            canvas.VeilOriginals();
            return new PickerSlotSkin(canvas);
        }

        internal void Draw(Rect box, PickerCard data, int number, bool chosen)
        {
            float h = box.height, w = box.width;
            Sprite icon = PickerSkin.Picture(data.Icon);
            bool noArt = icon == null;
            _canvas.Begin();
            _canvas.Plate(box, 12f, chosen ? MenuLook.Raised : MenuLook.Panel);
            _canvas.Frame(box, 12f, chosen ? MenuLook.Line : MenuLook.LineDim);
            _canvas.Rect(Rect.MinMaxRect(box.xMin + 3f, box.yMin + 3f, box.xMin + (chosen ? 9f : 7f), box.yMax - 12f - 2f),
                data.Accent ?? (chosen ? MenuLook.Amber : MenuLook.LineDim), 0f);
            // A positive number always wins; the tick appears only when there is no number.
            if (number > 0)
                _canvas.Text(MenuLook.Number(number), box.xMax - 12f, box.yMax - 15f, 16f, chosen ? MenuLook.Line : MenuLook.Dim, HudAlign.Right, 0f, false, true);
            else if (data.Equipped > 0)
            {
                // An equipped copy wears a tick instead of a number.
                var tick = new Rect(box.xMax - 34f, box.yMax - 32f, 24f, 24f);
                _canvas.Plate(tick, 6f, MenuLook.Amber);
                _canvas.Picture(UIKitSprites.Tick, MenuCanvas.Inset(tick, 4f), MenuLook.Ink);
            }
            // A choice with no art has its name dimmed whatever its state.
            Color titleColour = noArt ? MenuLook.Dim : (chosen ? MenuLook.Line : MenuLook.Text);
            Rect artBox;
            // Cards 100 or more tall stack the name over the object; shorter ones lay them side by
            // side.
            if (h >= 100f)
            {
                // Big enough for the object with its name above it.
                artBox = Rect.MinMaxRect(box.xMin + 24f, box.yMin + 12f + 34f, box.xMax - 40f, box.yMax - 10f);
                _canvas.Text(data.Title, box.xMin + 18f, box.yMin + 12f + 13f, 22f, titleColour, HudAlign.Left, w - 36f, false, true);
            }
            else
            {
                // A short card keeps them side by side: the object, then the name.
                artBox = Rect.MinMaxRect(box.xMin + 16f, box.yMin + 6f, box.xMin + 16f + h * 1.3f, box.yMax - 6f);
                _canvas.Text(data.Title, artBox.xMax + 14f, box.center.y, 22f, titleColour, HudAlign.Left, box.xMax - 40f - artBox.xMax - 14f, false, true);
            }
            if (icon != null) _canvas.Icon(icon, artBox, Color.white);
            else
            {
                // A plain cross where there is no object.
                Vector2 c = artBox.center;
                _canvas.Rect(new Rect(c.x - 9f, c.y - 1f, 18f, 2f), MenuLook.LineDim, 0f);
                _canvas.Rect(new Rect(c.x - 1f, c.y - 9f, 2f, 18f), MenuLook.LineDim, 0f);
            }
            // The arrow for the chosen card is drawn just past the card's right side, outside its
            // box.
            if (chosen) _canvas.Picture(UIKitSprites.Arrow(ArrowDirection.Right), new Rect(box.xMax + 4f, box.center.y - 9f, 12f, 18f), MenuLook.Line);
            _canvas.End();
        }
    }

    /// <summary>
    /// The list's clip border and page arrows.
    /// </summary>
    sealed class PickerColumnSkin
    {
        readonly MenuCanvas _canvas;

        internal PickerColumnSkin(Transform parent, SpriteRenderer like, TMPro.TextMeshPro text)
        {
            _canvas = new MenuCanvas(parent, "ForgeUI.ColumnPanel", like, text, like.sortingOrder + 1);
        }

        internal void Draw(Rect box, string heading, Rect up, Rect down, bool above, bool below)
        {
            _canvas.Begin();
            _canvas.Plate(box, 16f, MenuLook.Ink);
            _canvas.Frame(box, 16f, MenuLook.LineMid);
            _canvas.Text(heading, box.xMin + 18f, box.yMax - 22f, 16f, MenuLook.Dim, HudAlign.Left, box.width - 36f, false, true);
            _canvas.Rect(Rect.MinMaxRect(box.xMin + 18f, box.yMax - 41f, box.xMax - 18f, box.yMax - 39.5f), MenuLook.LineDim, 0f);
            Arrow(_canvas, up, ArrowDirection.Up, above);
            Arrow(_canvas, down, ArrowDirection.Down, below);
            _canvas.End();
        }

        static void Arrow(MenuCanvas c, Rect strip, ArrowDirection direction, bool lit)
        {
            // A strip with no height means no arrow is drawn on that side.
            if (strip.height <= 0f) return;
            c.Picture(UIKitSprites.Arrow(direction), new Rect(strip.center.x - 9f, strip.center.y - 6f, 18f, 12f), lit ? MenuLook.Line : MenuLook.LineDim);
        }
    }

    /// <summary>
    /// The frame's heading bar, and the cue drawn at the lower edge of the view when the
    /// list continues past it.
    /// </summary>
    sealed class PickerFrameSkin
    {
        readonly MenuCanvas _canvas;
        readonly MenuCanvas _more;

        internal PickerFrameSkin(Transform parent, SpriteRenderer like, TMPro.TextMeshPro text)
        {
            _canvas = new MenuCanvas(parent, "ForgeUI.Frame", like, text, like.sortingOrder + 2);
            // The cue sits far above the frame in sorting order and starts hidden; only ShowMore
            // changes that.
            _more = new MenuCanvas(parent, "ForgeUI.MoreBelow", like, null, like.sortingOrder + 40);
            _more.Show(false);
        }

        internal void ShowMore(bool shown) { _more.Show(shown); }

        /// <summary>
        /// The frame's own bar, an optional settings gear at its right, and the cue that
        /// the list continues past the view. Returns the gear's box, or an empty one when
        /// no gear is drawn.
        /// </summary>
        internal Rect Draw(Rect bar, string heading, bool gear, bool gearOn, Rect edge)
        {
            // The cue belongs with the edge it announces.
            float notch = System.Math.Min(28f, edge.height);
            // The cue is redrawn every time, shown or not, so it is already in place when ShowMore
            // turns it on.
            _more.Begin();
            _more.Plate(new Rect(edge.center.x - notch * 1.4f, edge.center.y - notch / 2f, notch * 2.8f, notch), notch * 0.3f, MenuLook.Raised);
            _more.Frame(new Rect(edge.center.x - notch * 1.4f, edge.center.y - notch / 2f, notch * 2.8f, notch), notch * 0.3f, MenuLook.LineMid);
            _more.Picture(UIKitSprites.Arrow(ArrowDirection.Down), new Rect(edge.center.x - notch * 0.35f, edge.center.y - notch * 0.35f, notch * 0.7f, notch * 0.7f), MenuLook.Amber);
            _more.End();

            _canvas.Begin();
            Rect gearBox = default(Rect);
            // Heading must not be null; an empty one draws no bar at all and returns an empty box
            // even when a gear was asked for.
            if (heading.Length > 0)
            {
                float h = bar.height;
                float pad = System.Math.Min(12f, h * 0.3f);
                _canvas.Plate(bar, pad, MenuLook.Raised);
                _canvas.Frame(bar, pad, MenuLook.Line);
                // The amber underline runs at most 260 from the bar's left side.
                _canvas.Rect(Rect.MinMaxRect(bar.xMin + pad, bar.yMax - 4f, bar.xMin + System.Math.Min(bar.width, 260f), bar.yMax - 1f), MenuLook.Amber, 0f);
                float textEnd = bar.xMax - 16f;
                // The caller decides whether a gear is offered; without one the heading's
                // text takes the whole bar.
                if (gear)
                {
                    // The gear is h wide and 8 shorter than the bar, 6 in from its right side.
                    gearBox = new Rect(bar.xMax - h - 6f, bar.yMin + 4f, h, h - 8f);
                    _canvas.Plate(gearBox, pad * 0.6f, gearOn ? MenuLook.Faded(MenuLook.Amber, 0.25f) : MenuLook.Bay);
                    _canvas.Frame(gearBox, pad * 0.6f, gearOn ? MenuLook.Amber : MenuLook.LineDim);
                    float side = gearBox.height * 0.62f;
                    _canvas.Picture(UIKitSprites.Gear, new Rect(gearBox.center.x - side / 2f, gearBox.center.y - side / 2f, side, side),
                        gearOn ? MenuLook.Amber : MenuLook.Line);
                    // The heading stops 16 short of the gear.
                    textEnd = gearBox.xMin - 16f;
                }
                _canvas.Text(heading, bar.xMin + 18f, bar.center.y, h * 0.42f, MenuLook.Line, HudAlign.Left, textEnd - bar.xMin - 18f, false, false);
            }
            _canvas.End();
            return gearBox;
        }

        internal void Destroy()
        {
            _canvas.Destroy();
            _more.Destroy();
        }
    }

    /// <summary>
    /// The picker's tabs, each redrawn on its own canvas.
    /// </summary>
    sealed class PickerTabsSkin
    {
        readonly System.Collections.Generic.List<(CM_ScrollWindowHeader, MenuCanvas)> _tabs = new System.Collections.Generic.List<(CM_ScrollWindowHeader, MenuCanvas)>();

        static MenuCanvas Make(CM_ScrollWindowHeader header)
        {
            var picture = header.GetComponentInChildren<SpriteRenderer>(true);
            var label = header.GetComponentInChildren<TMPro.TextMeshPro>(true);
            // A tab without a sprite or text gets no canvas and shows the game's own.
            if (picture == null || label == null)
            {
                Plugin.Error("ui-picker-tab-has-no-sprite", "A picker tab has no sprite or text to draw with; it shows the game's tab.");
                return null;
            }
            var canvas = new MenuCanvas(header.transform, "ForgeUI.Tab", picture, label, MenuCanvas.TopOrder(header) + 1);
            canvas.VeilOriginals();
            return canvas;
        }

        /// <summary>
        /// Draws each tab of the window over the game's own: the current one lit, the others as plates. No tabs
        /// takes the canvases down; a new header gets a canvas of its own.
        /// </summary>
        internal void Draw(CM_ScrollWindow window, string[] tabs, int current)
        {
            var headers = window.m_headers;
            int count = headers == null ? 0 : System.Math.Min(tabs.Length, headers.Length);
            // Canvases of headers that are gone or no longer tabs go first.
            for (int i = _tabs.Count - 1; i >= 0; i--)
            {
                var (header, canvas) = _tabs[i];
                if (i < count && header != null && !header.WasCollected && header.Pointer == headers[i].Pointer) continue;
                canvas?.Destroy();
                _tabs.RemoveAt(i);
            }
            for (int i = 0; i < count; i++)
            {
                var header = headers[i];
                if (header == null || header.WasCollected) continue;
                if (i == _tabs.Count) _tabs.Add((header, Make(header)));
                var canvas = _tabs[i].Item2;
                if (canvas == null || !canvas.Alive) continue;
                bool on = i == current;
                var box = MenuCanvas.BoxIn(header.transform, header.GetComponent<UnityEngine.BoxCollider2D>()
                    ?? header.GetComponentInChildren<UnityEngine.BoxCollider2D>(true), new Rect(-80f, -20f, 160f, 40f));
                float cut = box.height * 0.2f;
                canvas.Begin();
                canvas.Plate(box, cut, on ? MenuLook.Faded(MenuLook.Amber, 0.9f) : MenuLook.Bay);
                canvas.Frame(box, cut, on ? MenuLook.Amber : MenuLook.LineMid);
                canvas.Text(RichText.Plain(tabs[i]), box.center.x, box.center.y, box.height * 0.42f,
                    on ? MenuLook.Ink : MenuLook.Text, HudAlign.Centre, box.width - 8f, false, true);
                canvas.End();
            }
        }

        internal void Destroy()
        {
            // Entries may hold a null canvas, hence the conditional; clearing the list makes a
            // second call do nothing.
            foreach (var (_, c) in _tabs) c?.Destroy();
            _tabs.Clear();
        }
    }

    readonly struct PickerHit
    {
        internal PickerHit(Rect box, Rect active, PickerHitKind kind, int index)
        {
            Box = box; Active = active; Kind = kind; Index = index;
        }
        internal Rect Box { get; }
        internal Rect Active { get; }
        internal PickerHitKind Kind { get; }
        internal int Index { get; }
    }
}
