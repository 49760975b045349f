using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ForgeUI
{
    /// <summary>
    /// The one pointer a screen draws with, drawn by ForgeCore in place of the system cursor while something holds
    /// it through a <see cref="PointerHold"/> or a <see cref="PointerToggle"/>.
    /// </summary>
    public static class HudPointer
    {
        /// <summary>Which cue a widget asks to be played when the pointer comes to rest over it, is pressed there, or is pressed where nothing answers.</summary>
        public enum ButtonSoundKind
        {
            /// <summary>The pointer came to rest over a widget.</summary>
            Hover,

            /// <summary>A widget was pressed and the press was used.</summary>
            Click,

            /// <summary>A press that found nothing to use: a button that is off.</summary>
            Denied
        }

        /// <summary>The single lease the moved pointer holds.</summary>
        private static ForgeCore.InputLease _lease;

        /// <summary>Whether the pointer is drawn this frame.</summary>
        private static bool _shown;

        /// <summary>Whether the pointer has a position yet.</summary>
        private static bool _placed;

        /// <summary>The pointer's X in screen units.</summary>
        private static float _x;

        /// <summary>The pointer's Y in screen units.</summary>
        private static float _y;

        /// <summary>The pointer's widget, or null until it is first shown.</summary>
        private static PointerView _view;

        /// <summary>The system cursor's last position, so only a movement of it drives the pointer.</summary>
        private static Vector3 _mouse;

        /// <summary>Whether the pointer has freed the real cursor, so it is locked again when the pointer goes.</summary>
        private static bool _freed;

        /// <summary>Whether a press began on the shown pointer and is yet to resolve.</summary>
        private static bool _pressing;

        /// <summary>Depth inside a popup widget's own <see cref="Popup"/>s this frame, so the regions below it do not stand covered by what is drawn on top.</summary>
        private static int _inPopup;

        /// <summary>Where the press landed, in screen units, so a drag does not apply to a button it never started on.</summary>
        private static float _downX;

        /// <summary>The Y it landed at.</summary>
        private static float _downY;

        /// <summary>Every registered hold.</summary>
        private static readonly List<PointerHold> Holds = new();

        /// <summary>Every registered catch.</summary>
        private static readonly List<PointerToggle> Toggles = new();

        /// <summary>Where the cue for a widget the pointer rests over would come from; the game's cue is passed in, and nothing is played when it is not.</summary>
        public static Action<ButtonSoundKind> ButtonSound { get; set; }

        /// <summary>
        /// Blocks everything the pointer can reach, so holding it cannot shoot, jump, reload or move the player
        /// underneath itself.
        /// </summary>
        private static readonly InputAction[] Blocked = new InputAction[]
        {
            (InputAction)3,
            (InputAction)4,
            (InputAction)8,
            (InputAction)7,
            (InputAction)11,
            (InputAction)6,
            (InputAction)12,
            (InputAction)1,
            (InputAction)2,
            (InputAction)5,
            (InputAction)9,
            (InputAction)10,
            (InputAction)30,
            (InputAction)23,
            (InputAction)24,
            (InputAction)26,
            (InputAction)25,
            (InputAction)28,
            (InputAction)27,
            (InputAction)29,
            (InputAction)32,
            (InputAction)58,
            (InputAction)67
        };

        /// <summary>
        /// The covered rectangles as they are now and as they stood last frame, so a screen's own check agrees
        /// with what was up when its hit test ran, whichever order widgets are called in.
        /// </summary>
        private static readonly List<(float Low, float Bottom, float High, float Top)> CoversNow = new();

        /// <summary>See <see cref="CoversNow"/>.</summary>
        private static readonly List<(float Low, float Bottom, float High, float Top)> CoversBefore = new();

        /// <summary>A pointer's own settings.</summary>
        private static ConfigEntry<float> _speed;

        /// <summary>Registers a pointer holder; it holds the pointer while it is <see cref="PointerHold.Active"/>.</summary>
        public static PointerHold Hold(string modId)
        {
            // A null owner throws before registration, so no unnamed hold joins the list.
            PointerHold hold = new(modId ?? throw new ArgumentNullException(nameof(modId)));
            Holds.Add(hold);
            return hold;
        }

        /// <summary>Registers a catch driven by the Control keys.</summary>
        public static PointerToggle Toggle(string modId)
        {
            // The toggle's hold is registered here as well, so it sits in both lists. The toggle's
            // constructor turns it off, because a new hold starts active.
            PointerToggle toggle = new(Hold(modId));
            Toggles.Add(toggle);
            return toggle;
        }

        /// <summary>
        /// Removes by reference; releasing twice, or releasing what was never registered, does
        /// nothing.
        /// </summary>
        internal static void Release(PointerHold hold) => Holds.Remove(hold);

        internal static void Release(PointerToggle toggle) => Toggles.Remove(toggle);

        /// <summary>Whether ForgeCore is drawing the pointer this frame.</summary>
        public static bool Shown => _shown;

        /// <summary>Whether the drawn pointer is <paramref name="element"/>'s: only one cursor is ever drawn.</summary>
        internal static bool Draws(HudElement element) => _view is not null && _view.Element == element;

        /// <summary>Whether the mouse's left button went down on the pointer this frame.</summary>
        public static bool Pressed => _shown && UnityEngine.Input.GetMouseButtonDown(0);

        /// <summary>Whether the mouse's left button is held down.</summary>
        public static bool Held => _shown && UnityEngine.Input.GetMouseButton(0);

        /// <summary>Whether the mouse's left button came up.</summary>
        public static bool Released => _shown && UnityEngine.Input.GetMouseButtonUp(0);

        /// <summary>
        /// The pointer's position as horizontal and vertical offsets from <paramref name="hud"/>'s centre, in layout
        /// units, so everything it compares against is the units it lays out in rather than the pixels a frame is.</summary>
        public static bool Position(HudElement hud, out float x, out float y)
        {
            // Outputs are zeroed first, so a false answer always comes with 0, 0.
            x = y = 0f;
            if (!_shown || hud is null)
            {
                return false;
            }

            // Strip coordinates less the element's root: a pointer at 300 with root 100 gives 200.
            x = _x - hud.Entry.RootX;
            y = _y - hud.Entry.RootY;
            return true;
        }

        /// <summary>The whole screen as horizontal distances from <paramref name="hud"/>'s centre and vertical offsets above it, in layout units, so a widget can stand against its edges whatever the resolution.</summary>
        public static bool ScreenBounds(HudElement hud, out float left, out float bottom, out float right, out float top)
        {
            left = bottom = right = top = 0f;
            // Edges assigns all four outputs even when it fails, so they are cleared again only by
            // the zeroing above.
            if (hud is null || !Edges(out left, out bottom, out right, out top))
            {
                return false;
            }

            left -= hud.Entry.RootX;
            right -= hud.Entry.RootX;
            bottom -= hud.Entry.RootY;
            top -= hud.Entry.RootY;
            return true;
        }

        /// <summary>The screen's edges in layout units about its centre.</summary>
        private static bool Edges(out float left, out float bottom, out float right, out float top)
        {
            // Only right and top are preset, because the first FromViewport call always assigns
            // left and bottom, but && may skip the second.
            right = top = 0f;
            // Viewport corners (0,0) and (1,1) give the edges; a flat or inverted result counts as
            // no screen.
            return HudScreen.FromViewport(0f, 0f, out left, out bottom) && HudScreen.FromViewport(1f, 1f, out right, out top) && right > left && top > bottom;
        }

        /// <summary>
        /// Whether the pointer is over a rectangle, measured about <paramref name="hud"/>'s centre and
        /// <paramref name="width"/> by <paramref name="height"/>, unless something in front of it is drawn there
        /// instead (<see cref="Popup"/>) — a covered widget answers nothing until the pointer comes out from under.
        /// </summary>
        public static bool Over(HudElement hud, float x, float y, float width, float height)
        {
            // Covered is tested last, only once the pointer is already inside.
            return Position(hud, out float px, out float py)
                && Math.Abs(px - x) <= width / 2f
                && Math.Abs(py - y) <= height / 2f
                && !Covered();
        }

        /// <summary>Marks a rectangle drawn over whatever was only checked above it, about <paramref name="hud"/>'s centre and <paramref name="width"/> by <paramref name="height"/>, until its <see cref="PopupScope"/> runs out.</summary>
        public static PopupScope Popup(HudElement hud, float x, float y, float width, float height)
        {
            if (hud is not null)
            {
                // Stored in strip coordinates, as _x and _y are, so Covers needs no element.
                float cx = x + hud.Entry.RootX;
                float cy = y + hud.Entry.RootY;
                // Low, Bottom, High, Top: x 0 and width 40 about root 100 give 80 to 120.
                CoversNow.Add((cx - width / 2f, cy - height / 2f, cx + width / 2f, cy + height / 2f));
            }

            // Depth rises even when hud is null, so every scope's Dispose has a matching rise.
            _inPopup++;
            // Every scope handed out here is open, so each Dispose lowers the depth once.
            return new PopupScope(true);
        }

        /// <summary>Called once by <see cref="PopupScope"/>; clamped so a misordered dispose does not prove a popup still open.</summary>
        internal static void LeavePopup()
        {
            if (_inPopup > 0)
            {
                _inPopup--;
            }
        }

        /// <summary>What the pointer stands on, so a button cannot be pressed through a popup drawn over it. Lasts the covered frame and the one after, which is as long as the answer takes to be used.</summary>
        private static bool Covered()
        {
            // Inside a popup, its own widgets see nothing covered, including the popup rectangle
            // they lie under.
            if (_inPopup > 0)
            {
                return false;
            }

            // Last frame's covers count too, so a widget tested before this frame's popup
            // registers still sees itself covered.
            return Covers(CoversNow) || Covers(CoversBefore);
        }

        /// <summary>Whether the pointer stands on any of the rectangles.</summary>
        internal static bool Covers(List<(float Low, float Bottom, float High, float Top)> covers)
        {
            foreach ((float low, float bottom, float high, float top) in covers)
            {
                // Edges are inclusive, as in Over, so a pointer exactly on an edge is covered.
                if (_x >= low && _x <= high && _y >= bottom && _y <= top)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Whether a press, a drag or a release of the mouse's left button fell on this rectangle.</summary>
        private static bool Within(float px, float py, HudElement hud, float x, float y, float width, float height)
        {
            // The press point is in strip coordinates; the element's root is taken off here.
            return Math.Abs(px - hud.Entry.RootX - x) <= width / 2f && Math.Abs(py - hud.Entry.RootY - y) <= height / 2f;
        }

        /// <summary>Whether the mouse's left button went down on the rectangle.</summary>
        public static bool PressedOn(HudElement hud, float x, float y, float width, float height)
        {
            // Where the press began decides, not where the pointer is now; only the cover test
            // uses the current position.
            return Held && _pressing && hud is not null && Within(_downX, _downY, hud, x, y, width, height) && !Covered();
        }

        /// <summary>Whether the pointer is over the rectangle; the hover cue plays on the frame it arrives there.</summary>
        public static bool Hover(HudElement hud, float x, float y, float width, float height)
        {
            if (!Over(hud, x, y, width, height))
            {
                return false;
            }

            // Rounding keeps sub-unit jitter in a rectangle from replaying the cue, and rectangles
            // with an equal key share one arrival.
            int key = System.HashCode.Combine(hud, (int)MathF.Round(x), (int)MathF.Round(y), (int)MathF.Round(width));
            _hoverNow = key;
            // Compared with last frame's key, so staying over one rectangle keeps the key equal
            // and the cue silent.
            if (_hoverBefore != key)
            {
                ButtonSound?.Invoke(ButtonSoundKind.Hover);
            }

            return true;
        }

        /// <summary>
        /// Whether the rectangle was pressed and released, as one gesture. A press begun elsewhere and slid
        /// across is not a button being used.
        /// </summary>
        public static bool Clicked(HudElement hud, float x, float y, float width, float height)
        {
            // Both the press point and the release point must fall inside, and Over adds the cover
            // test at release.
            return Released && _pressing && hud is not null && Within(_downX, _downY, hud, x, y, width, height) && Over(hud, x, y, width, height);
        }

        /// <summary>
        /// As <see cref="Clicked"/>, playing the click cue, or the deny cue instead when <paramref name="enabled"/> is false.
        /// </summary>
        public static bool Click(HudElement hud, float x, float y, float width, float height, bool enabled = true)
        {
            if (!Clicked(hud, x, y, width, height))
            {
                return false;
            }

            // A disabled button still plays its deny cue but returns false, so its action does not
            // run.
            ButtonSound?.Invoke(enabled ? ButtonSoundKind.Click : ButtonSoundKind.Denied);
            return enabled;
        }

        /// <summary>The hovered rectangle's key last frame and this one, so its cue plays once on arrival.</summary>
        private static int _hoverBefore;

        private static int _hoverNow;

        /// <summary>Puts the pointer where a screen wants it, measured from the level's centre.</summary>
        public static void Place(HudElement hud, float x, float y)
        {
            if (hud is null)
            {
                return;
            }

            // Stored in strip coordinates; _placed stops Move recentring it, and Move carries on
            // from here.
            _x = x + hud.Entry.RootX;
            _y = y + hud.Entry.RootY;
            _placed = true;
        }

        /// <summary>
        /// Rolls the covers over, reads the catches' key, takes or gives back the lease and the real cursor, moves
        /// the pointer and tracks the press.
        /// </summary>
        internal static void Update()
        {
            // Covers are rolled before the early return, so a frame with no holder still clears
            // the old ones.
            CoversBefore.Clear();
            CoversBefore.AddRange(CoversNow);
            CoversNow.Clear();
            // Depth resets each frame, so an undisposed scope cannot leave later frames inside a
            // popup.
            _inPopup = 0;
            // With nothing registered and nothing shown, the press and hover state below are left
            // as they were.
            if (Toggles.Count == 0 && Holds.Count == 0 && !_shown)
            {
                return;
            }

            if (Toggles.Count > 0)
            {
                // Either Control key counts, and every toggle gets the same reading.
                bool held = UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl);
                bool pressed = UnityEngine.Input.GetKeyDown(KeyCode.LeftControl) || UnityEngine.Input.GetKeyDown(KeyCode.RightControl);
                bool released = UnityEngine.Input.GetKeyUp(KeyCode.LeftControl) || UnityEngine.Input.GetKeyUp(KeyCode.RightControl);
                foreach (PointerToggle toggle in Toggles)
                {
                    toggle.Update(held, pressed, released, ForgeCore.Frame.UnscaledTime);
                }
            }

            bool show = false;
            foreach (PointerHold hold in Holds)
            {
                // Any one active hold shows the pointer; no hold can cancel another.
                show |= hold.Active;
            }

            if (show)
            {
                // Outside level play an active hold still asks, but input is not blocked and the
                // cursor is not freed.
                show = InLevelPlay();
            }

            if (show)
            {
                // The lease is taken again if it was lost or ended elsewhere, and the block is
                // reapplied to the new one.
                if (_lease is null || !_lease.IsHeld)
                {
                    _lease = ForgeCore.InputLease.Take("EvtaNix.ForgeCore");
                    _lease.Block(Blocked);
                }

                if (_view is null)
                {
                    // The view is made once, on first show; after that only its Visible flag
                    // changes.
                    _view = Hud.Add<PointerView>(ModIds.Join("EvtaNix.ForgeCore", "Pointer"), new PointerView(), new HudSlot(HudRegion.World, 0, 0f, 0f, 0, 0f));
                }

                Move();
            }
            else if (_shown)
            {
                // Giving the lease back lets the blocked actions reach the game again.
                _lease?.Dispose();
                _lease = null;
                // The cursor is relocked only if this pointer freed it, and only in level play;
                // elsewhere it is left as the game's screens set it.
                if (_freed)
                {
                    _freed = false;
                    if (InLevelPlay())
                    {
                        if (InputMapper.Current != null)
                        {
                            // The game's mapper flag and Unity's lock are both restored, mirroring
                            // what Move cleared.
                            InputMapper.Current.m_mouseLocked = true;
                        }

                        Cursor.lockState = CursorLockMode.Locked;
                        Cursor.visible = false;
                    }
                }
            }

            if (_view is not null)
            {
                _view.Visible = show;
            }

            _shown = show;
            // Read as !show || (!held && !up), so the release frame keeps _pressing for Clicked to
            // read; it clears the frame after.
            if (!show || !UnityEngine.Input.GetMouseButton(0) && !UnityEngine.Input.GetMouseButtonUp(0))
            {
                _pressing = false;
            }
            else if (UnityEngine.Input.GetMouseButtonDown(0))
            {
                // The press point is the position Move set earlier in this frame.
                _pressing = true;
                _downX = _x;
                _downY = _y;
            }

            // Hover fills _hoverNow between updates, and rolling it here gives the next round its
            // comparison.
            _hoverBefore = _hoverNow;
            _hoverNow = 0;
        }

        /// <summary>
        /// Frees the real cursor and moves the pointer: by the mouse's own movement while the cursor was still
        /// locked, and after that to wherever the system cursor moved.
        /// </summary>
        private static void Move()
        {
            // Set on every shown frame, so hiding the pointer always relocks.
            _freed = true;
            if (InputMapper.Current != null)
            {
                InputMapper.Current.m_mouseLocked = false;
            }

            // Read before Confined is set, so the first frame after a lock moves by mouse delta
            // and later frames follow the system cursor.
            bool free = Cursor.lockState != CursorLockMode.Locked;
            // Confined rather than unlocked keeps the hidden cursor inside the window.
            Cursor.lockState = CursorLockMode.Confined;
            Cursor.visible = false;
            // Without a strip camera the pointer keeps its last position.
            if (!Edges(out float left, out float bottom, out float right, out float top))
            {
                return;
            }

            if (!_placed)
            {
                // The first show puts the pointer at the screen's centre.
                _x = (left + right) / 2f;
                _y = (bottom + top) / 2f;
                _placed = true;
            }

            if (!free)
            {
                // Turns raw mouse axes into layout units: a strip 1920 units wide on a 960-pixel
                // screen at speed 1 moves 2 units per axis unit. The floor of 1 guards a zero
                // width.
                float scale = Speed * (right - left) / Math.Max(1, ForgeCore.Frame.ScreenWidth);
                _x = Math.Clamp(_x + UnityEngine.Input.GetAxisRaw("Mouse X") * scale, left, right);
                _y = Math.Clamp(_y + UnityEngine.Input.GetAxisRaw("Mouse Y") * scale, bottom, top);
                return;
            }

            Vector3 mouse = UnityEngine.Input.mousePosition;
            // An unmoved cursor leaves the position alone, so a Place or locked-phase position
            // holds until the mouse moves.
            if (mouse == _mouse)
            {
                return;
            }

            // Pixels become viewport fractions by dividing by the screen size, each floored at 1.
            if (!HudScreen.FromViewport(mouse.x / Math.Max(1, ForgeCore.Frame.ScreenWidth), mouse.y / Math.Max(1, ForgeCore.Frame.ScreenHeight), out float x, out float y))
            {
                return;
            }

            // The cursor position is remembered only after a successful projection, so a failed
            // one is tried again next frame.
            _mouse = mouse;
            _x = x;
            _y = y;
        }

        /// <summary>The pointer's own settings: how fast it moves against the mouse.</summary>
        internal static float Speed => (_speed ??= ForgeCore.Settings.Bind("EvtaNix.ForgeCore", "Hud", "PointerScale", 1f, "How fast the HUD pointer and the wheel's pointer move compared with the mouse: 1 moves it by the same share of the screen as the mouse's own movement (the same as the system cursor); 2 is twice as fast.")).Value;

        /// <summary>Whether the level is being played: in a level, with the view not turned away from it.</summary>
        private static bool InLevelPlay() => ForgeCore.GameEventSources.InLevel && !HudFocus.Away;

        /// <summary>Draws the pointer's arrow.</summary>
        private sealed class PointerView : HudWidget
        {
            /// <summary>The canvas the arrow is drawn on.</summary>
            private HudCanvas _canvas;

            internal override void Build(HudElement hud)
            {
                _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
            }

            internal override void Tick(HudElement hud, float now, float dt)
            {
                if (_canvas is null || !_canvas.Begin())
                {
                    return;
                }

                if (HudPointer.Position(hud, out float x, out float y))
                {
                    Sprite arrow = UIKitSprites.Arrow(ArrowDirection.Up);
                    // Both arrows share one centre, and the larger shade one is drawn first,
                    // leaving a 3.5-unit border around the bright one.
                    _canvas.Sprite(arrow, x + 6f, y - 10f, 24f, 28f, UIKitColors.Shade, 25f);
                    _canvas.Sprite(arrow, x + 6f, y - 10f, 17f, 21f, UIKitColors.Bright, 25f);
                }

                _canvas.End();
            }
        }
    }

    /// <summary>A cover a widget is drawn under this frame: see <see cref="HudPointer.Popup"/>.</summary>
    public readonly struct PopupScope : IDisposable
    {
        /// <summary>Whether this scope opened one, so a scope that covered nothing does not close another's too.</summary>
        private readonly bool _open;

        internal PopupScope(bool open) => _open = open;

        /// <summary>Ends the cover.</summary>
        public void Dispose()
        {
            // A default scope has _open false, so disposing it leaves the depth alone.
            if (_open)
            {
                HudPointer.LeavePopup();
            }
        }
    }

    /// <summary>Something that holds the pointer where it wants it by being <see cref="Active"/>.</summary>
    public sealed class PointerHold : IDisposable
    {
        /// <summary>Registered by <see cref="HudPointer.Hold"/>.</summary>
        internal PointerHold(string owner) => Owner = owner;

        /// <summary>Who owns it, so one that stalls can be named.</summary>
        public string Owner { get; }

        /// <summary>Whether it wants the pointer.</summary>
        public bool Active { get; set; } = true;

        /// <summary>Removes it, so one that is thrown away without ending does not hold the pointer forever.</summary>
        public void Dispose()
        {
            // Active is cleared before removal, so anything still holding a reference reads it as
            // released.
            Active = false;
            HudPointer.Release(this);
        }
    }

    /// <summary>
    /// A key-driven catch of the pointer: the Control keys, read as a tap or a hold, switch its hold on and off.
    /// Disabling one forgets the catch and releases the hold, so a screen can let go of what it no longer serves.
    /// </summary>
    public sealed class PointerToggle : IDisposable
    {
        /// <summary>The hold the catch drives.</summary>
        private readonly PointerHold _hold;

        /// <summary>Whether the catch is armed.</summary>
        private bool _enabled;

        /// <summary>Reads the catch key as a tap or a hold.</summary>
        private readonly TapOrHold _key = new();

        /// <summary>Registered by <see cref="HudPointer.Toggle"/>.</summary>
        internal PointerToggle(PointerHold hold)
        {
            _hold = hold;
            // A new hold starts active, but a toggle starts off until its key or Set turns it on.
            _hold.Active = false;
        }

        /// <summary>Who owns it, as the hold's.</summary>
        public string Owner => _hold.Owner;

        /// <summary>Whether the catch serves at all: off, the pointer is never held and the mouse keeps its ordinary clicks.</summary>
        public bool Enabled
        {
            get => _enabled;
            set
            {
                // Setting Enabled, even to its current value, clears the key and drops the hold.
                _enabled = value;
                _key.Set(false);
                _hold.Active = false;
            }
        }

        /// <summary>Whether the catch is holding the pointer.</summary>
        public bool Using => _enabled && _key.On;

        /// <summary>Turns the catch on or off from something but the key, a menu entry naming it, which then reports as the key does.</summary>
        public void Set(bool usingScreen)
        {
            _key.Set(usingScreen);
            // Set works while disabled too, but Using stays false there, so the hold stays off.
            _hold.Active = Using;
        }

        /// <summary>Reads the key through a tap-versus-hold grammar; called by <see cref="HudPointer.Update"/>.</summary>
        internal void Update(bool held, bool pressed, bool released, float now)
        {
            // While disabled the key is not read, but the hold is still recomputed every frame.
            if (_enabled)
            {
                _key.Update(held, pressed, released, now);
            }

            _hold.Active = Using;
        }

        /// <summary>Ends the catch, so one that is thrown away does not hold the pointer forever.</summary>
        public void Dispose()
        {
            // Disabled first, then taken off the toggle list, then its hold is disposed, which
            // removes the hold from the hold list.
            _enabled = false;
            HudPointer.Release(this);
            _hold.Dispose();
        }
    }
}
