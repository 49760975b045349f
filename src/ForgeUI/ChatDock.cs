using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForgeUI;

/// Moves the game's own chat box into a HUD slot, hides the lines that rise above that slot and
/// drives the plate that is drawn behind the chat while the player types.
internal static class ChatDock
{
    // How often the box's geometry is re-measured, in seconds.
    private const float Recheck = 0.1f;
    private static float _nextCheck;

    // When the skin is checked next.
    private static float _nextSkin;

    // Where the top line is, in cockpit points.
    private static float _top;

    private const float SkinRecheck = 0.25f;

    // One subscription for the whole run, taken by the first panel that uses this. It records
    // when the game last added a line to its log.
    private static bool _subscribed;

    private static readonly string ElementId = ModIds.Join("EvtaNix.ForgeCore", "ChatFocus");

    private static PUI_GameEventLog _log;
    private static RectTransform _rect;

    // The camera the box is drawn through. Used until it is destroyed.
    private static Camera _camera;

    // The nominal line and row heights, used until the box has been measured.
    private static float _line = 20f;
    private static float _row = 25f;
    private static float _gameLine = 20f;

    private static Vector3 _home;
    private static bool _moved;

    private static GameChatMove _owner;

    // -1, so the first frame counts.
    private static int _count = -1;
    private static int _skinCount = -1;
    private static int _measuredWidth;
    private static int _measuredHeight;

    // The typing state and the plate's fade, sampled each <see cref="Focus"/>.
    private static bool _typing;
    private static bool _idle;
    private static bool _failed;
    private static bool _missingLogged;
    private static float _alpha;
    private static float _last;
    private static float _lastLine;

    /// <summary>
    /// Late in the frame, from the HUD claims: with a chat move active, docks the game's chat box
    /// into the move's slot, hides the lines that rise above it, skins it and drives the plate;
    /// with none, puts the box back as the game had it.
    /// </summary>
    internal static void Update(GameChatMove owner)
    {
        if (owner == null || !ForgeCore.GameEventSources.InLevel)
        {
            if (_owner != null || _moved) Reset();
            Idle = null;
            if (_plate != null && _plate.Visible) _plate.Visible = false;
            return;
        }

        Subscribe();
        var log = GuiManager.PlayerLayer?.m_gameEventLog;
        if (log == null || log.WasCollected)
        {
            if (_log != null) Reset();
            return;
        }
        if (_log == null || _log.Pointer != log.Pointer) Attach(log);
        _owner = owner;
        var look = owner.Look;
        Accent = owner.Accent;
        Stripe = look?.Stripe ?? 0f;

        var now = ForgeCore.Frame.UnscaledTime;
        if (now >= _nextCheck)
        {
            _nextCheck = now + Recheck;
            // Measured again whenever the screen size changed since.
            if (_measuredWidth != ForgeCore.Frame.ScreenWidth || _measuredHeight != ForgeCore.Frame.ScreenHeight) Measure();
            Size(owner);
        }

        var hud = owner.Space.HudElement;
        var docked = hud != null && hud.State == LayoutState.Placed;
        HudBox? moved = null;
        if (docked)
        {
            var slot = hud.Box;
            Place(slot);
            _top = Lines(slot.Top);
            moved = slot;
        }

        var items = log.m_logItems;
        var count = items != null ? items.Count : 0;
        if (look != null && (now >= _nextSkin || count != _skinCount))
        {
            _nextSkin = now + SkinRecheck;
            _skinCount = count;
            ChatSkin.Apply(log, look, _gameLine > 0f && _line > 0f ? _gameLine / _line : 1f, _line,
                moved is { } box ? box.Right - 8f : null);
        }

        // While idle, the newest lines stay up over a faint backing for the look's idle seconds.
        _idle = !_typing && look != null && look.IdleLines > 0 && now - _lastLine < look.IdleSeconds;
        Idle = docked && _idle ? moved : null;
        IdleAlpha = look?.IdleOpacity ?? 1f;
        if (count != _count)
        {
            _count = count;
            _lastLine = Math.Max(_lastLine, now);
        }
        if (ChatSkin.On) ChatSkin.Fade(_typing || _idle ? 1f : 0f);
        Focus(moved, docked);
    }

    private static void Subscribe()
    {
        if (_subscribed) return;
        _subscribed = true;

        // Every line the game adds to its log counts as the newest line.
        ForgeCore.GameHooks.GameLogAdded.After(static (_, _) => _lastLine = ForgeCore.Frame.UnscaledTime);
    }

    /// Forgets all of it: there is no longer a level to dock in.
    internal static void Reset()
    {
        // The box is put back before the references are dropped, because PutBack needs _rect to
        // restore it.
        PutBack();
        _owner = null;
        _log = null;
        _rect = null;
    }

    private static void Attach(PUI_GameEventLog log)
    {
        // Release the old box first, or two HUD elements serve slots over one rect.
        PutBack();
        _log = log;
        _rect = log?.transform.TryCast<RectTransform>();
        _camera = log == null ? null : NativeUi.CameraFor(log.transform);
        _home = _rect != null ? _rect.localPosition : default;
        // These are zeroed so they match no real screen size until Measure runs on the new box.
        _measuredWidth = _measuredHeight = 0;
        // A panel with a log to speak into and no rect to dock in is surprising: warn once.
        if (log != null && _rect == null && !_missingLogged)
        {
            _missingLogged = true;
            Plugin.Error("ui-games-chat-box-has-no-rect",
                "The game's chat box has no rect: it is neither docked nor lit.");
        }
    }

    private static void PutBack()
    {
        ShowOverflow();
        ChatSkin.Restore();

        // The log is reset with the level, so its history is new, not old.
        _count = _skinCount = -1;
        if (!_moved) return;
        _moved = false;
        // The rect is only written if it is still alive. A level unload can collect it before
        // PutBack runs.
        if (_rect != null && !((Object)_rect).WasCollected) _rect.localPosition = _home;
    }

    // Maps a world point to cockpit points through the box's own camera. Falls back to treating
    // the point as screen pixels when there is no live camera.
    internal static bool ToHud(Vector3 world, out float x, out float y)
    {
        float vx, vy;
        if (_camera != null && !((Object)_camera).WasCollected)
        {
            var v = _camera.WorldToViewportPoint(world);
            // A point at or behind the camera plane has no usable viewport position, so the caller
            // must skip it.
            if (v.z <= 0f) { x = y = 0f; return false; }
            vx = v.x; vy = v.y;
        }
        else { vx = world.x / ForgeCore.Frame.ScreenWidth; vy = world.y / ForgeCore.Frame.ScreenHeight; }
        return HudScreen.FromViewport(vx, vy, out x, out y);
    }

    private static void Measure()
    {
        if (_rect == null || _log == null) return;

        var r = _rect.rect;
        // A zero or negative item height falls back to the nominal 20.
        _gameLine = _log.m_logItemHeight > 0f ? _log.m_logItemHeight : 20f;

        // One game line pitch, from the rect's own corners mapped to the measuring camera. The rect's left edge
        // for x: the pitch is vertical, so its x is irrelevant.
        if (!ToHud(_rect.TransformPoint(new Vector3(RectReads.XMin(r), RectReads.YMin(r), 0f)), out _, out var low)) return;
        if (!ToHud(_rect.TransformPoint(new Vector3(RectReads.XMin(r), RectReads.YMin(r) + _gameLine, 0f)), out _, out var high)) return;

        var measure = high - low;
        // The nominal 25-point row is scaled by the measured pitch over the game's line height.
        // For example, a 20-point game line measured at 16 points gives a row of 20.
        var row = 25f * measure / _gameLine;
        var align = _log.m_itemAlign;
        // The item-align point overrides the scaled row, but only when it lies more than a point
        // above the low corner.
        if (align != null && !((Object)align).WasCollected && ToHud(align.position, out _, out var alignY) && alignY - low > 1f)
        {
            row = alignY - low;
        }
        // Pitches outside these bounds are treated as a bad projection. The previous value is kept
        // rather than overwritten.
        if (measure > 1f && measure < 200f) _line = measure;
        if (row > 1f && row < 400f) _row = row;

        (_measuredWidth, _measuredHeight) = (ForgeCore.Frame.ScreenWidth, ForgeCore.Frame.ScreenHeight);
    }

    private static void Size(GameChatMove owner)
    {
        var hud = owner.Space.HudElement;
        var height = ChatDockMath.SlotHeight(owner.Lines, _line, _row);
        var slot = hud.Slot;
        // The slot is resized only when it is off by more than half a point. Float noise in the
        // measure would otherwise resize it every frame.
        if (Math.Abs(slot.Height - height) > 0.5f || Math.Abs(slot.Width - owner.Width) > 0.5f) hud.Resize(owner.Width, height);
    }

    private static void Place(HudBox slot)
    {
        if (_rect == null) return;

        var (left, bottom) = ChatDockMath.Corner(slot);

        // Where the slot's corner is, in the measuring camera's pixels, from the cockpit's.
        if (!HudScreen.ToViewport(new HudBox(left, bottom, left, bottom), out var target, out _)) return;

        var r = _rect.rect;
        var want = new Vector2(target.x * ForgeCore.Frame.ScreenWidth, target.y * ForgeCore.Frame.ScreenHeight);
        var bl = _rect.TransformPoint(new Vector3(RectReads.XMin(r), RectReads.YMin(r), 0f));
        var cam = _camera != null && !((Object)_camera).WasCollected ? _camera : null;
        var there = cam != null ? cam.WorldToScreenPoint(bl) : bl;

        _moved = true;
        // _moved is set before this check, so PutBack restores the home position even when the box
        // already sat on the slot and was never shifted.
        if (Math.Abs(there.x - want.x) < 0.5f && Math.Abs(there.y - want.y) < 0.5f) return;

        // The depth of the current corner is kept, so the move stays in the box's own plane.
        // Adding the world offset to position shifts the rect without touching its anchors.
        var delta = (cam != null ? cam.ScreenToWorldPoint(new Vector3(want.x, want.y, there.z))
                                 : new Vector3(want.x, want.y, bl.z)) - bl;
        _rect.position = _rect.position + delta;
    }

    private static readonly Dictionary<IntPtr, Renderer> Overflow = new();
    internal static readonly List<LineBar> Bars = new();
    private static readonly List<IntPtr> Back = new();

    internal static Color Accent { get; private set; } = UIKitColors.Cockpit;
    internal static float Stripe { get; private set; }
    internal static float Alpha => _alpha;
    internal static HudBox? Plate { get; private set; }
    internal static float Band => _row;
    internal static HudBox? Idle { get; private set; }
    internal static float IdleAlpha { get; private set; } = 1f;

    internal struct LineBar
    {
        internal float Bottom, Top;
        internal TextMeshPro Text;
        internal Color Colour;
    }

    private static float Lines(float ceiling)
    {
        const float Unset = float.MinValue;
        var top = Unset;
        Bars.Clear();

        var items = _log?.m_logItems;
        if (items != null)
        {
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // Inactive lines are skipped, so they neither hide nor raise the top.
                if (item == null || ((Object)item).WasCollected || !((Component)item).gameObject.activeInHierarchy) continue;

                // The top of the line: one game line above its origin.
                if (!ToHud(item.transform.TransformPoint(new Vector3(0f, _gameLine, 0f)), out _, out var lineTop)) continue;

                var overflows = ChatDockMath.Overflows(ceiling, lineTop);
                var text = item.m_text;
                var renderer = text != null && !((Object)text).WasCollected ? text.renderer : null;
                if (renderer != null)
                {
                    var key = ((Object)renderer).Pointer;
                    if (overflows)
                    {
                        // The renderer is recorded every time it overflows, so ShowOverflow can
                        // re-enable it when the box is released.
                        if (renderer.enabled) renderer.enabled = false;
                        Overflow[key] = renderer;
                    }
                    else if (Overflow.Remove(key)) renderer.enabled = true;
                }

                // The highest line still inside the ceiling becomes the top. Overflowing lines
                // never count.
                if (!overflows && lineTop > top) top = lineTop;
                if (!overflows && Stripe > 0f && renderer != null && ToHud(item.transform.position, out _, out var lineBottom))
                {
                    Bars.Add(new LineBar { Bottom = lineBottom, Top = lineTop, Text = text, Colour = ChatSkin.SenderOf(item) });
                }
            }
        }

        // Dead renderers are gathered first and removed afterwards, because removing keys while
        // enumerating the dictionary would throw.
        Back.Clear();
        foreach (var kv in Overflow)
        {
            if (kv.Value == null || ((Object)kv.Value).WasCollected) Back.Add(kv.Key);
        }
        for (var i = 0; i < Back.Count; i++) Overflow.Remove(Back[i]);

        // If no line is visible, the top falls back to the box's bottom-left corner, and then to
        // zero.
        if (top > Unset) return top;
        if (_rect != null && ToHud(_rect.TransformPoint(new Vector3(_rect.rect.xMin, _rect.rect.yMin, 0f)), out _, out var rise)) return rise;
        return 0f;
    }

    private static void ShowOverflow()
    {
        foreach (var r in Overflow.Values)
        {
            if (r != null && !((Object)r).WasCollected) r.enabled = true;
        }
        Overflow.Clear();
    }

    private static void Focus(HudBox? moved, bool docked)
    {
        if (_failed) return;

        // Away closes the game's chat input, so it dims with it. In the level only.
        var open = ForgeCore.GameEventSources.InLevel && !HudFocus.Away && PlayerChatManager.InChatMode;
        var now = ForgeCore.Frame.UnscaledTime;
        // On the first call _last is zero, so dt is zero and the fade does not jump.
        var dt = _last > 0f ? now - _last : 0f;
        _last = now;
        if (open != _typing)
        {
            _typing = open;
            // Closing the input counts as a new line, so the idle countdown starts from the close
            // rather than from the last message.
            if (!open) _lastLine = now;
        }
        _alpha = ChatDockMath.Fade(_alpha, open, dt);
        // The plate is wanted as soon as the input opens, before the fade has raised it.
        var shown = _alpha > 0f || open;
        if (!shown && !Idle.HasValue)
        {
            Plate = null;
            if (_plate != null && _plate.Visible) _plate.Visible = false;
            return;
        }
        if (open) KeepHudParentsOn();
        // The plate is only placed when docked. The undocked chat still fades but gets no plate.
        Plate = docked && shown ? moved : null;
        if (_plate == null)
        {
            _plate = Hud.Add(ElementId, new ChatPlate(), new HudSlot(HudRegion.World, 0, 0f, 0f, 0, 0f));
            // Once this is set, Focus returns at once on every later call. Reset does not clear
            // it, so the plate is not retried.
            if (_plate == null) { _failed = true; return; }
        }
        var want = Plate.HasValue || Idle.HasValue;
        if (_plate.Visible != want) _plate.Visible = want;
    }

    private static ChatPlate _plate;

    // Keeps the game's HUD inventory list and every parent above it active while the chat is open.
    private static void KeepHudParentsOn()
    {
        var list = Hud.List;
        if (list == null || ((Object)list).WasCollected) return;

        // Every ancestor is activated, because the list is active in the hierarchy only when all
        // of its parents are.
        for (var t = list.transform; t != null && !((Object)t).WasCollected; t = t.parent)
        {
            var go = t.gameObject;
            if (!go.activeSelf) go.SetActive(true);
        }
    }
}

/// Draws the plate behind the docked chat while it is open, and the idle backing otherwise.
internal sealed class ChatPlate : HudWidget
{
    private HudCanvas _canvas;

    internal override void Build(HudElement hud)
    {
        _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas == null || !_canvas.Begin()) return;

        var alpha = ChatDock.Alpha;
        if (alpha > 0.01f && ChatDock.Plate is { } box)
        {
            var unit = _canvas.Unit;
            var accent = ChatDock.Accent;
            var x = (box.Left + box.Right) / 2f - HudScreen.CentreX;
            var y = (box.Bottom + box.Top) / 2f - HudScreen.CentreY;
            var bottom = box.Bottom - HudScreen.CentreY;
            var radius = 12f * unit;
            _canvas.Plate(x, y, box.Width, box.Height, radius, UIKitColors.Faded(UIKitColors.Plate, 0.8f * alpha));

            // The input band along the bottom, with a rule above it.
            var band = Math.Min(box.Height - 4f * unit, 10f + ChatDock.Band - 2.5f);
            _canvas.Rect(x, bottom + band / 2f + unit, box.Width - 4f * unit, band - 2f * unit, UIKitColors.Faded(accent, 0.16f * alpha));
            _canvas.Rect(x, bottom + band, box.Width - 24f * unit, unit, UIKitColors.Faded(accent, 0.55f * alpha));
            _canvas.Frame(x, y, box.Width, box.Height, radius, UIKitColors.Faded(UIKitColors.Bright, 0.95f * alpha));

            if (ChatDock.Stripe <= 0f)
                _canvas.Rect(x - box.Width / 2f + 6.5f * unit, y, 3f * unit, box.Height - 12f * unit, UIKitColors.Faded(accent, 0.95f * alpha));
            else
                Bars(box.Left);
        }
        else if (ChatDock.Idle is { } idle)
        {
            Idle(idle, ChatDock.IdleAlpha, ChatDock.Accent);
        }

        _canvas.End();
    }

    private void Bars(float left)
    {
        var width = ChatDock.Stripe * _canvas.Unit;
        foreach (var bar in ChatDock.Bars)
        {
            var text = bar.Text;
            // Hidden or overflowed lines and nearly transparent ones get no bar, so the bars
            // follow the game's own line fade.
            if (text == null || ((Object)text).WasCollected || !text.renderer.enabled) continue;

            var alpha = text.color.a;
            if (alpha <= 0.01f) continue;

            // Each bar hangs from the plate's left edge, half its width inward, spanning from the
            // line's origin to its top.
            _canvas.Rect(left - HudScreen.CentreX + width / 2f, (bar.Bottom + bar.Top) / 2f - HudScreen.CentreY,
                width, bar.Top - bar.Bottom, UIKitColors.Faded(bar.Colour, alpha));
        }
    }

    private void Idle(HudBox box, float alpha, Color accent)
    {
        var unit = _canvas.Unit;
        var top = box.Top - 5f;
        var bottom = box.Bottom + 10f + ChatDock.Band - 4f * unit;
        // Backings shorter than four units are not drawn at all.
        if (top - bottom < 4f * unit) return;

        var y = (top + bottom) / 2f - HudScreen.CentreY;
        var left = box.Left - HudScreen.CentreX;

        // Five overlapping layers, shorter each time, so the backing fades to the right.
        for (var i = 0; i < 5; i++)
        {
            // The widths are 5/5, 4/5, down to 1/5 of the box. With a 100-point box they are 100,
            // 80, 60, 40 and 20, so the left fifth carries five layers and the right fifth carries
            // one.
            var width = box.Width * (5 - i) / 5f;
            _canvas.Rect(left + width / 2f, y, width, top - bottom, UIKitColors.Faded(UIKitColors.Plate, 0.14f * alpha));
        }

        if (ChatDock.Stripe <= 0f)
        {
            _canvas.Rect(left + 3.5f * unit, y, 2f * unit, top - bottom, UIKitColors.Faded(accent, 0.7f * alpha));
            return;
        }
        Bars(box.Left);
    }
}

/// How the chat is drawn: its colours, sizes, font and idle behaviour.
public sealed class ChatLook
{
    public UnityEngine.Color Text { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.88f);
    public UnityEngine.Color Alert { get; set; } = UIKitColors.Orange;
    public UnityEngine.Color Input { get; set; } = UIKitColors.Bright;
    public UnityEngine.Color Caret { get; set; } = UIKitColors.Cockpit;

    /// How many of the newest lines stay up while the chat idles.
    public int IdleLines { get; set; } = 3;

    /// Seconds after the newest line before the idle history is struck.
    public float IdleSeconds { get; set; } = 10f;
    public float IdleOpacity { get; set; } = 0.85f;
    public float InputPx { get; set; } = 19f;

    /// The font the chat is drawn in.
    public UIKitFont Font { get; set; } = UIKitFont.Tech;

    public float TextPx { get; set; } = 18f;

    /// The width of the per-line sender bars; zero draws a single accent stripe instead.
    public float Stripe { get; set; }
}
