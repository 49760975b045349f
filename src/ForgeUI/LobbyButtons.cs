using System;
using System.Collections.Generic;
using CellMenu;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Player;
using ForgeCore;
namespace ForgeUI
{
    // Draws the buttons the addons asked for.  They are copies of GTFO's
    // APPAREL button: they stand relative to where the button sits and take
    // its scale.
    //
    // CM_PageLoadout can destroy and rebuild its lobby bars, so a button left
    // in a destroyed bar no longer does anything.  So this file looks for new
    // copies on every frame while the lobby is up, and throws away the ones
    // whose bar is gone.
    //
    // Each copy keeps only its own click route.  A button that can get
    // nowhere on the screen is not drawn and the log says which one.
    internal static class LobbyButtons
    {
        // How often a room is measured while the button holds still.
        private const float MeasureEvery = 0.5f;
        // How often a room is measured while the page keeps moving the button.
        private const float MeasureMovingAfter = 3f;

        private static readonly Registry<LobbyButton> Registered = new Registry<LobbyButton>();

        // One set of copies per lobby bar, keyed by the bar's native pointer.
        private static readonly Dictionary<IntPtr, Dictionary<string, Copy>> Copies =
            new Dictionary<IntPtr, Dictionary<string, Copy>>();
        private static readonly Dictionary<IntPtr, Room> Rooms =
            new Dictionary<IntPtr, Room>();
        private static readonly List<IntPtr> Gone = new List<IntPtr>();
        /// <summary>
        /// Shared by every bar: it holds the last APPAREL box measured on any of them.
        /// </summary>
        private static HudBox _box;
        // How many lobby strips are shown on the bar being laid out
        // (LobbyStrips).
        private static int _strips;
        // How far the room under APPAREL reaches down to the screen's bottom,
        // for the log.
        private static float _room;

        private sealed class Copy
        {
            internal GameObject Root;
            internal RouteKey Route;
            internal LobbyButtonSkin Skin;
            internal string Title;
            internal string Note;

            internal string Tip;
            internal bool Hover;
            internal bool ShownHover;
            internal bool Drawn;

            internal BoxCollider2D Collider;
            internal Vector2 FullSize;
            internal Vector2 FullOffset;

            // Which area the button was last put in (-1 when it isn't shown),
            // so a move is only logged when it changes.
            internal int Placed = -2;

            // The shape it was last given: its share of its own width and its
            // squash, so the collider and the skin are only reshaped when
            // they change.
            internal float Share = 1f;
            internal float Squash = 1f;
        }

        // What was measured around a bar's APPAREL button, in the button's own
        // space (x to the right, y up).
        private sealed class Room
        {
            internal HudBox Panel;   // the player's panel
            internal float Floor = float.NegativeInfinity;      // the screen's lower reach
            internal float Ceiling = float.PositiveInfinity;    // ... and where the room above closes
            internal float RightEdge = float.PositiveInfinity;  // where the next bar closes in
            internal LobbySpots BelowSpots;                     // under the button: where the rows stand, and
            internal int Below;                                 // how many rows are used
            internal float At = float.NegativeInfinity;         // when the room was last measured
            internal float Moving = float.NaN;                  // since when it has not held still
            internal Vector3 Seen = new Vector3(float.NaN, float.NaN, float.NaN); // where it was at the look before
            // The right edge for the top area, which the next bar's nick and
            // status line close in too.
            internal float TopRightEdge = float.PositiveInfinity;
        }

        // The union of the boxes added to it.
        private struct Extent
        {
            private float _left;
            private float _bottom;
            private float _right;
            private float _top;
            internal bool Any;

            internal void Add(HudBox box)
            {
                // Empty or inverted boxes add nothing, so Any stays false when every box was
                // empty.
                if (box.Width <= 0f || box.Height <= 0f) return;

                if (!Any)
                {
                    _left = box.Left;
                    _bottom = box.Bottom;
                    _right = box.Right;
                    _top = box.Top;
                    Any = true;
                    return;
                }
                _left = Math.Min(_left, box.Left);
                _bottom = Math.Min(_bottom, box.Bottom);
                _right = Math.Max(_right, box.Right);
                _top = Math.Max(_top, box.Top);
            }

            /// <summary>
            /// With nothing added this is the default box.
            /// </summary>
            internal HudBox Box => Any ? new HudBox(_left, _bottom, _right, _top) : default;
        }

        private static LobbyButton[] _shown = Array.Empty<LobbyButton>();
        private static Copy[] _copies = Array.Empty<Copy>();
        private static string[] _notes = Array.Empty<string>();
        // The area each shown button wants, the area and row it was given and
        // how far its block reaches from the start of its row.
        private static LobbyArea[] _wanted = Array.Empty<LobbyArea>();
        private static int[] _area = Array.Empty<int>();
        private static int[] _row = Array.Empty<int>();

        // Each button's width, and one where the APPAREL button could not be
        // measured.
        private static float[] _widths = Array.Empty<float>();
        private static float[] _offsets = Array.Empty<float>();

        private static readonly int[] RowsUsed = new int[3];
        private static readonly LobbySpots[] Spots = new LobbySpots[3];

        private static readonly HashSet<(string Id, int Area)> Reported =
            new HashSet<(string, int)>();

        // What a room with nothing measured yet reports.
        private static readonly LobbySpots Unmeasured =
            new LobbySpots(int.MaxValue, 1f, 0f, -73f, -73f, 1f, 1f);

        // --- registry -----------------------------------------------------

        internal static LobbyButton Add(LobbyButton button)
        {
            // A rejected button is logged and null is returned, not the button.
            var rejection = Registered.Add(button.Id, button);
            if (rejection != null)
            {
                Plugin.Error("ui-lobby-button-not-added",
                    "Lobby button not added: " + rejection + ".");
                return null;
            }
            return button;
        }

        internal static void Remove(LobbyButton button)
        {
            // Nothing happens unless this very instance is the one registered under the id.
            if (!Registered.Remove(button.Id, button)) return;

            // Live copies go too, and are rebuilt from whatever the addon now
            // registers — under the same id, if that is what it did.
            foreach (var copies in Copies.Values)
                if (copies.Remove(button.Id, out var copy))
                    Destroy(copy);
        }

        private static void Destroy(Copy copy)
        {
            Input.Unroute(copy.Route);
            // Destroy takes effect only later in the frame, so the copy is hidden now so it stops
            // showing and taking clicks at once.
            if (copy.Root != null && !copy.Root.WasCollected)
            {
                copy.Root.SetActive(false);
                UnityEngine.Object.Destroy(copy.Root);
            }
        }

        // --- the lobby's strips ---------------------------------------------
        //
        // Where the rows under a bar's APPAREL button stand and how many of
        // them its buttons use; the unmeasured spots and no rows while that
        // bar's room has not been laid out.
        internal static (LobbySpots Spots, int Rows) StripRows(IntPtr bar)
        {
            // !(Scale > 0) also catches NaN and a room whose rows were never laid out.
            if (!Rooms.TryGetValue(bar, out var room) || !(room.BelowSpots.Scale > 0f))
                return (Unmeasured, 0);

            return (room.BelowSpots, room.Below);
        }

        // The APPAREL button's own box, in the button's own space.  The last
        // box measured stands when the collider can't be read now; false when
        // nothing about it was ever measured.
        internal static bool ButtonBox(CellMenu.CM_LobbyScrollItem clothes,
                                       Vector3 origin, out HudBox box)
        {
            var collider = clothes.m_collider;
            if (collider != null && collider.enabled && clothes.gameObject.activeInHierarchy)
            {
                var measured = Local(clothes.transform.parent, origin, collider.bounds);
                // Boxes of 1 unit or less are ignored, and the last good box stands.
                if (measured.Width > 1f && measured.Height > 1f) _box = measured;
            }
            box = _box;
            // Only width is checked, since a box is kept only when both sides were over 1.
            return box.Width > 1f;
        }

        private static HudBox Local(Transform parent, Vector3 origin, Bounds bounds)
        {
            var a = parent.InverseTransformPoint(bounds.min) - origin;
            var b = parent.InverseTransformPoint(bounds.max) - origin;
            return new HudBox(Math.Min(a.x, b.x), Math.Min(a.y, b.y),
                              Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }

        // --- keeping the buttons up --------------------------------------

        internal static void Update()
        {
            // Nothing to keep and nothing to add, so the frame costs nothing.
            if (Copies.Count == 0 && Registered.Ordered.Count == 0) return;

            Gone.Clear();
            // Dead bars are gathered first, because Copies cannot change while it is enumerated. A
            // bar stays only while at least one of its copies still has a live root. A bar with no
            // copies at all is dropped too, along with its room.
            foreach (var (bar, copies) in Copies)
            {
                var any = false;
                foreach (var copy in copies.Values)
                    if (copy.Root != null && !copy.Root.WasCollected) { any = true; break; }
                if (!any) Gone.Add(bar);
            }
            foreach (var bar in Gone)
            {
                foreach (var copy in Copies[bar].Values) Destroy(copy);
                Copies.Remove(bar);
                Rooms.Remove(bar);
            }

            var page = CellMenu.CM_PageLoadout.Current;
            // Dead bars are cleared above even when no loadout page is up.
            if (page == null || page.WasCollected || Registered.Ordered.Count == 0) return;

            var bars = page.m_playerLobbyBars;
            if (bars == null) return;
            for (var i = 0; i < bars.Length; i++)
            {
                var bar = bars[i];
                if (bar == null || bar.WasCollected) continue;

                // A failure on one bar is logged and the other bars still update.
                try { Sync(page, bar); }
                catch (Exception e)
                {
                    Plugin.Error("ui-lobby-buttons-failed-update",
                        $"Lobby buttons failed to update: {e}");
                }
            }
        }

        private static void Sync(CellMenu.CM_PageLoadout page, CellMenu.CM_PlayerLobbyBar bar)
        {
            var clothes = bar.m_clothesButton;
            if (clothes == null || clothes.WasCollected)
            {
                Plugin.Error("ui-lobby-buttons-cannot-be-shown-lobby",
                    "Lobby buttons cannot be shown: a lobby bar has no APPAREL button to copy.");
                return;
            }

            if (!Copies.TryGetValue(bar.Pointer, out var copies))
                Copies[bar.Pointer] = copies = new Dictionary<string, Copy>();
            if (!Rooms.TryGetValue(bar.Pointer, out var room))
                Rooms[bar.Pointer] = room = new Room();

            var apparel = clothes.transform;
            var origin = apparel.localPosition;
            // The room is measured only while APPAREL is showing.
            var assigned = clothes.gameObject.activeInHierarchy;

            // The room is measured while the APPAREL button is showing: every
            // half second while it holds still in the page's moving holder,
            // and every few seconds while the page keeps moving it.
            var holder = page.m_movingContentHolder;
            var now = apparel.position;
            // The position is read in the moving holder's space, so the holder carrying the button
            // along is not counted as the button moving.
            var moved = holder != null ? holder.InverseTransformPoint(now) : now;
            // In the holder's space, a move under 0.5 units (0.25 squared) counts as holding
            // still. Seen starts as NaN, so the first look is never steady and only starts the
            // moving clock; the next still frame measures at once.
            var steady = Vec.SqrLength(moved - room.Seen) < 0.25f;
            room.Seen = moved;
            var when = Time.unscaledTime;
            if (!steady)
            {
                // Forgetting the last measure makes the first still frame after a move measure at
                // once, not half a second later.
                room.At = float.NegativeInfinity;
                // The first moving frame only starts the clock. After that, a room that keeps
                // moving is measured once every 3 seconds, counted from that frame.
                if (float.IsNaN(room.Moving)) room.Moving = when;
                else if (assigned && when - room.Moving >= MeasureMovingAfter)
                {
                    room.Moving = when;
                    Measure(page, holder, bar, clothes, origin, room);
                }
            }
            else
            {
                room.Moving = float.NaN;
                if (assigned && when - room.At >= MeasureEvery)
                {
                    room.At = when;
                    Measure(page, holder, bar, clothes, origin, room);
                }
            }

            var shown = 0;
            var ordered = Registered.Ordered;
            Grow(ordered.Count);

            for (var i = 0; i < ordered.Count; i++)
            {
                var button = ordered[i];
                // A button retired while this runs (by another button's
                // callbacks) is skipped.
                if (!Registered.Contains(button.Id, button)) continue;

                bool wanted;
                // With no Visible check, a button shows only on the local player's bar.
                // WithoutApparel lets it show while APPAREL is hidden.
                try { wanted = (assigned || button.WithoutApparel) && (button.Visible?.Invoke(bar) ?? (bar.m_player != null && bar.m_player.IsLocal)); }
                catch (Exception e)
                {
                    Plugin.Error("ui-lobby-button-visibility-check-failed",
                        $"Lobby button '{button.Id}' visibility check failed: {e}");
                    wanted = false;
                }
                if (!Registered.Contains(button.Id, button)) continue;

                // The note is asked for only where the button is wanted.
                string note = null;
                if (wanted) note = NoteThisFrame(button);
                // The note can retire the button.
                if (!Registered.Contains(button.Id, button)) continue;

                // A copy is made even when the button is not wanted, and is kept hidden. A copy
                // whose root was destroyed is made again.
                if (!copies.TryGetValue(button.Id, out var copy) ||
                    copy.Root == null || copy.Root.WasCollected)
                {
                    // Destroy also drops the old copy's click route.
                    if (copy != null) Destroy(copy);
                    copies[button.Id] = copy = Create(bar, clothes, button);
                }

                if (!wanted)
                {
                    if (copy.Root.activeSelf) copy.Root.SetActive(false);
                    continue;
                }

                _shown[shown] = button;
                _copies[shown] = copy;
                _notes[shown] = note;
                _wanted[shown] = button.Area;
                shown++;
            }

            var inBar = ButtonBox(clothes, origin, out var buttonBox);
            for (var i = 0; i < shown; i++)
                _widths[i] = inBar ? LobbyLayout.Width(_shown[i].Width, buttonBox.Width) : 1f;

            _strips = LobbyStrips.ShownOn(bar.Pointer);

            if (inBar)
            {
                // The first Assign only fills RowsUsed for Below, from rows with no floor. The
                // final places come from the Assign after this branch, which runs in both cases.
                Spots[(int)LobbyArea.Right] = LobbyLayout.Spots(LobbyArea.Right, buttonBox, room.Panel, room.Floor, room.Ceiling, room.RightEdge);
                Spots[(int)LobbyArea.Top] = LobbyLayout.Spots(LobbyArea.Top, buttonBox, room.Panel, room.Floor, room.Ceiling, room.TopRightEdge);
                // The rows under the button are first laid out without a
                // floor, to learn how many of them the buttons take; then the
                // lobby strips are added to them and they are laid out again
                // down to the screen's bottom.
                Spots[(int)LobbyArea.Below] = LobbyLayout.Below(buttonBox, float.NegativeInfinity, 0, 0);

                LobbyLayout.Assign(_wanted, _widths, shown, Spots, _area, _row, _offsets, RowsUsed);
                // Only the log reads this. A button bottom of -40 over a floor of -500 reports
                // 460.
                _room = buttonBox.Bottom - room.Floor;
                // Example: two Below rows used and one lobby strip gives three rows, the strip
                // counted among them, fitted between the button's bottom and Floor.
                Spots[(int)LobbyArea.Below] = LobbyLayout.Below(buttonBox, room.Floor, RowsUsed[(int)LobbyArea.Below] + _strips, _strips);
            }
            else
            {
                // No measured button: only the unmeasured rows below, and no
                // room beside or above.
                Spots[(int)LobbyArea.Below] = Unmeasured;
                Spots[(int)LobbyArea.Right] = Spots[(int)LobbyArea.Top] = default;
                _room = float.PositiveInfinity;
            }
            LobbyLayout.Assign(_wanted, _widths, shown, Spots,
                               _area, _row, _offsets, RowsUsed);
            room.Below = RowsUsed[(int)LobbyArea.Below];
            room.BelowSpots = Spots[(int)LobbyArea.Below];

            // The scale is read once for the whole bar.
            var scale = apparel.localScale;

            for (var i = 0; i < shown; i++)
            {
                var button = _shown[i];
                var copy = _copies[i];

                // Logged when a button lands outside the area it asked for,
                // once per button and area.
                var area = _area[i];
                // Placed starts at -2, which no area uses, so the first placement is always
                // recorded, even -1.
                if (area != copy.Placed)
                {
                    // Reported is never cleared here, so each button and area pair is logged at
                    // most once for as long as the process runs.
                    if (area != (int)button.Area && Reported.Add((button.Id, area)))
                    {
                        if (area < 0)
                        {
                            Plugin.Error("ui-lobby-button-does-not-fit",
                                $"Lobby button '{button.Id}' is not shown: no lobby area has room for it on this screen" +
                                $"{RoomOf(button)}.");
                        }
                        else
                        {
                            Plugin.Error("ui-lobby-button-moved-to-another-area",
                                $"Lobby button '{button.Id}' has no room in the {button.Area} area on this screen; it is shown in the {(LobbyArea)area} area, row {_row[i]}, {Log.Num(_offsets[i])} from its left, at scale {Log.Num(Spots[area].Scale)}{RoomOf(button)}.");
                        }
                    }
                    copy.Placed = area;
                }

                if (area < 0)
                {
                    if (copy.Root.activeSelf) copy.Root.SetActive(false);
                    continue;
                }
                if (!copy.Root.activeSelf) copy.Root.SetActive(true);

                var spots = Spots[area];
                var (across, up) = spots.At(_row[i], _offsets[i]);
                var target = new Vector3(
                    origin.x + across + Plugin.OffsetX,
                    origin.y + up + Plugin.OffsetY,
                    origin.z);
                var root = copy.Root.transform;
                // Position and scale are written only when they differ, so a still layout sets
                // nothing each frame.
                if (root.localPosition != target) root.localPosition = target;

                // The area's scale is applied on top of APPAREL's own local scale.
                var size = scale * spots.Scale;
                if (root.localScale != size) root.localScale = size;

                // The button gets its share of the APPAREL button's width.
                if (inBar) Shape(copy, _widths[i] / buttonBox.Width, spots.Squash);

                var note = _notes[i];
                var title = button.ShownTitle;
                // The tooltip is drawn only while the pointer is over the copy.
                var tip = copy.Hover ? button.ShownTooltip : null;
                // The skin is redrawn only when its text, hover or tooltip changed, or after
                // Shape.
                if (!copy.Drawn || copy.Title != title ||
                    copy.Note != note || copy.ShownHover != copy.Hover ||
                    copy.Tip != tip)
                {
                    copy.Skin?.Draw(title, note, copy.Hover, tip);
                    copy.Title = title;
                    copy.Note = note;
                    copy.Tip = tip;
                    copy.ShownHover = copy.Hover;
                    copy.Drawn = true;
                }
            }

            // The arrays are a scratch the next call writes over; they must
            // not be the thing keeping the buttons and notes alive.
            Array.Clear(_shown, 0, shown);
            Array.Clear(_copies, 0, shown);
            Array.Clear(_notes, 0, shown);
        }

        private static string RoomOf(LobbyButton button)
        {
            var spots = Spots[(int)button.Area];
            var below = Spots[(int)LobbyArea.Below];
            return $" (its {button.Area} area has {spots.Rows} row(s), each {Log.Num(spots.Length)} long; under APPAREL {Log.Num(_room)} down to the screen's bottom, {below.Rows} row(s) for buttons and {_strips} for lobby strips, {Log.Num(-below.StepY)} apart, rows {Log.Num(below.Squash)} of their height)";
        }

        // Puts a copy at its final width and squash.  The collider takes the
        // share too and keeps its left edge, so the clicks follow what is
        // drawn; the skin is reshaped and redrawn.
        private static void Shape(Copy copy, float share, float squash)
        {
            if (Math.Abs(copy.Share - share) < 0.0001f &&
                Math.Abs(copy.Squash - squash) < 0.0001f) return;

            copy.Share = share;
            copy.Squash = squash;
            var collider = copy.Collider;
            if (collider != null)
            {
                // This keeps the left edge and scales the width. With width 200, offset 0 and
                // share 0.5, left is -100, the size becomes 100 and the offset -50, so the
                // collider spans -100 to 0. The height is scaled by the squash around the same y
                // offset.
                var left = copy.FullOffset.x - copy.FullSize.x / 2f;
                collider.size = new Vector2(copy.FullSize.x * share, copy.FullSize.y * squash);
                collider.offset = new Vector2(
                    left + copy.FullSize.x * share / 2f, copy.FullOffset.y);
            }
            copy.Skin?.Shape(share, squash);
            // Forces the skin to be drawn again on this frame's draw check.
            copy.Drawn = false;
        }

        private static void Grow(int count)
        {
            // The arrays only grow, to the number registered. That is never less than the number
            // shown in one bar.
            if (_shown.Length >= count) return;

            _shown = new LobbyButton[count];
            _copies = new Copy[count];
            _notes = new string[count];
            _wanted = new LobbyArea[count];
            _area = new int[count];
            _row = new int[count];
            _widths = new float[count];
            _offsets = new float[count];
        }

        // Measures the room around APPAREL: the player's panel (the button's
        // own collider, the inventory slots, the implant holder and the two
        // headers), the screen's edges inside the moving holder, the nick and
        // status lines above the panel, and the next bar to the right.
        private static void Measure(CellMenu.CM_PageLoadout page, Transform holder, CellMenu.CM_PlayerLobbyBar bar,
                                    CellMenu.CM_LobbyScrollItem clothes, Vector3 origin, Room room)
        {
            var parent = clothes.transform.parent;

            var panel = new Extent();
            if (clothes.m_collider != null && clothes.m_collider.enabled)
                panel.Add(Local(parent, origin, clothes.m_collider.bounds));
            var inventory = bar.m_inventorySlotItems;
            if (inventory != null)
                foreach (var slot in inventory.Values)
                    if (slot != null && slot.gameObject.activeInHierarchy &&
                        slot.m_collider != null && slot.m_collider.enabled)
                        panel.Add(Local(parent, origin, slot.m_collider.bounds));
            var implants = bar.m_boosterImplantSlotHolder;
            if (implants != null && implants.gameObject.activeInHierarchy)
                foreach (var background in implants.GetComponentsInChildren<BoxCollider2D>(false))
                    if (background.enabled)
                        panel.Add(Local(parent, origin, background.bounds));

            if (TextBox(bar.m_weaponsHeaderText, parent, origin, out var header))
                panel.Add(header);
            if (TextBox(bar.m_boosterImplantsHeaderText, parent, origin, out header))
                panel.Add(header);
            room.Panel = panel.Box;
            // Without a holder or a screen size, the room is left open on the right, above and
            // below.
            float right = float.PositiveInfinity, ceiling = float.PositiveInfinity;
            room.Floor = float.NegativeInfinity;

            var screen = page.m_screenResVec2;
            // The screen's size is divided by the holder's x scale to get holder units. For 1920
            // by 1080 at scale 2: hx = 1920 / 2 / 2 - 30 = 450 and hy = 1080 / 2 / 2 - 30 = 240.
            var scale = holder != null && holder.localScale.x != 0f ? holder.localScale.x : 1f;
            if (holder != null && screen.x > 0 && screen.y > 0)
            {
                // The screen's corners in the holder's space, 30 in from each
                // edge, brought into the button's own space.
                var hx = screen.x / 2f / scale - 30f;
                var hy = screen.y / 2f / scale - 30f;
                var a = parent.InverseTransformPoint(holder.TransformPoint(new Vector3(-hx, -hy, 0))) - origin;
                var b = parent.InverseTransformPoint(holder.TransformPoint(new Vector3(hx, hy, 0))) - origin;
                // Min and Max keep the edges right even if the transforms flip an axis.
                room.Floor = Math.Min(a.y, b.y);
                ceiling = Math.Max(a.y, b.y);
                right = Math.Max(a.x, b.x);
            }

            // The player's nick and status line close the room above the
            // panel where they stand over it.
            room.Ceiling = ceiling;
            if (panel.Any)
            {
                if (TextBox(bar.m_nickText, parent, origin, out var nick) &&
                    nick.Bottom >= panel.Box.Top)
                    room.Ceiling = Math.Min(room.Ceiling, nick.Bottom);
                if (TextBox(bar.m_statusText, parent, origin, out var status) &&
                    status.Bottom >= panel.Box.Top)
                    room.Ceiling = Math.Min(room.Ceiling, status.Bottom);
            }

            // The next bar's panel, its nick and its status line close the
            // room to the right, 18 short of them.
            room.RightEdge = room.TopRightEdge = right;
            var next = NextBar(page, bar);
            if (next != null && panel.Any)
            {
                // Only the world x gap between the bars is turned into the button's space, as a
                // vector, so no position is added in. The next panel is taken to start where this
                // one does, shifted by that gap.
                var across = parent.InverseTransformVector(new Vector3(
                    next.transform.position.x - bar.transform.position.x, 0f, 0f)).x;
                room.RightEdge = Math.Min(right, panel.Box.Left + across - 18f);
                room.TopRightEdge = room.RightEdge;
                if (TextBox(next.m_nickText, parent, origin, out var nextText))
                    room.TopRightEdge = Math.Min(room.TopRightEdge, nextText.Left - 18f);
                if (TextBox(next.m_statusText, parent, origin, out nextText))
                    room.TopRightEdge = Math.Min(room.TopRightEdge, nextText.Left - 18f);
            }
        }

        // The neighbouring bar: the nearest other one to this bar's right on
        // this page, or null.
        static CellMenu.CM_PlayerLobbyBar NextBar(CellMenu.CM_PageLoadout page, CellMenu.CM_PlayerLobbyBar bar)
        {
            var bars = page.m_playerLobbyBars;
            if (bars == null) return null;

            var mine = bar.transform.position.x;
            CellMenu.CM_PlayerLobbyBar found = null;
            var across = float.PositiveInfinity;
            for (var i = 0; i < bars.Length; i++)
            {
                var other = bars[i];
                if (other == null || other.WasCollected || other.Pointer == bar.Pointer) continue;

                var gap = other.transform.position.x - mine;
                // Bars at the same x or to the left are never picked; the smallest positive gap
                // wins.
                if (gap > 1e-3f && gap < across) { across = gap; found = other; }
            }
            return found;
        }

        // A shown text's extent, read off its mesh renderer, in the button's
        // own space; false when there is no text or nothing to measure.
        private static bool TextBox(TMPro.TextMeshPro text, Transform parent, Vector3 origin, out HudBox box)
        {
            box = default;
            if (text == null || text.WasCollected || !text.gameObject.activeInHierarchy ||
                string.IsNullOrEmpty(text.text)) return false;

            var mesh = text.GetComponent<MeshRenderer>();
            if (mesh == null || !mesh.enabled) return false;
            box = Local(parent, origin, mesh.bounds);
            // A text of 1 unit or less in either direction does not count.
            return box.Width > 1f && box.Height > 1f;
        }

        // What a button says next to its title, asked at most once per frame.
        private static string NoteThisFrame(LobbyButton button)
        {
            if (button.Note == null) return null;

            // Every bar asks within one frame but the note is computed once. A failed note stays
            // null for the rest of that frame.
            if (button.NoteFrame == Time.frameCount) return button.NoteValue;
            button.NoteFrame = Time.frameCount;
            try { button.NoteValue = button.Note(); }
            catch (Exception e)
            {
                Plugin.Error("ui-lobby-button-note-failed",
                    $"Lobby button '{button.Id}' note failed: {e}");
                button.NoteValue = null;
            }
            return button.NoteValue;
        }

        private static Copy Create(CellMenu.CM_PlayerLobbyBar bar,
                            CellMenu.CM_LobbyScrollItem clothes, LobbyButton button)
        {
            var root = UnityEngine.Object.Instantiate(clothes.gameObject, clothes.transform.parent);
            root.name = "ForgeUI.LobbyButton." + button.Id;
            NativeUi.StripLocalization(root);

            var item = root.GetComponent<CM_LobbyScrollItem>()
                ?? throw new InvalidOperationException("the APPAREL button copy has no CM_LobbyScrollItem");

            // The copy gets its own, empty press event; its clicks go through
            // its own route only.
            item.m_onBtnPress = new UnityEvent();
            item.m_parentBar = clothes.m_parentBar;

            var copy = new Copy
            {
                Root = root,
                Collider = item.m_collider ?? item.GetComponent<BoxCollider2D>(),
            };
            if (copy.Collider != null)
            {
                // The collider's original size is kept so every later share and squash applies to
                // it, not to an already shrunk shape.
                copy.FullSize = copy.Collider.size;
                copy.FullOffset = copy.Collider.offset;
            }
            copy.Skin = LobbyButtonSkin.On(item);

            // The click calls the button instance held when the copy was made. Remove destroys the
            // copy, so a button registered again gets a new one.
            copy.Route = Input.Route(item, () =>
            {
                try { button.OnClick(bar); }
                catch (Exception e)
                {
                    Plugin.Error("ui-lobby-button-click-failed",
                        $"Lobby button '{button.Id}' click failed: {e}");
                }
            }, inside => copy.Hover = inside);

            return copy;
        }
    }
}
