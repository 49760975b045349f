using BepInEx.Configuration;
using ForgeCore;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using System;
using UnityEngine;

namespace ForgeUI;

/// <summary>The look of a mod's hit feedback on enemies.</summary>
public sealed class HitFeedbackStyle
{
    public bool Numbers { get; init; } = true;
    public bool HitMarker { get; init; } = true;
    public bool KillMark { get; init; } = true;
    public bool KillConfirm { get; init; } = true;
    public bool LocalHits { get; init; } = true;
    public int MaxNumbers { get; init; } = 8;
    public float NumberPx { get; init; } = 15f;
    public float Rise { get; init; } = 26f;
    public float NumberSeconds { get; init; } = 0.8f;
    public float MergeSeconds { get; init; } = 0.45f;
    public Color NumberColour { get; init; } = UIKitColors.Cockpit;
    public Color CriticalColour { get; init; } = UIKitColors.Amber;
    public Color KillColour { get; init; } = UIKitColors.Red;
    public Color MarkerColour { get; init; } = UIKitColors.Bright;

    internal string Problem()
    {
        if (MaxNumbers < 1 || MaxNumbers > 32)
            return $"MaxNumbers must be 1..{32}";
        // Written as negated ranges so that NaN, which fails every comparison, is refused too.
        if (!(NumberPx >= 8f && NumberPx <= 48f))
            return "NumberPx must be 8..48";
        if (!(Rise >= 0f && Rise <= 200f))
            return "Rise must be 0..200";
        if (!(NumberSeconds >= 0.2f && NumberSeconds <= 5f))
            return "NumberSeconds must be 0.2..5 seconds";
        if (!(MergeSeconds >= 0f && MergeSeconds <= 2f))
            return "MergeSeconds must be 0..2 seconds";
        return null;
    }
}

/// <summary>A mod's hit feedback, one per mod. Turning it on makes the damage numbers, hit
/// marker and kill marks carry the mod's style; the last one turned on sets it; a mod turning
/// theirs off hands the look back to the mod still on.</summary>
public sealed class HitFeedback
{
    internal HitFeedback(string id, HitFeedbackStyle style)
    {
        Id = id;
        _style = style;
    }

    /// <summary>What tells it apart from any other mod's; set when it was made.</summary>
    public string Id { get; }

    /// <summary>Whether this mod's style is the one shown; the last one turned on leads, the rest wait their turn.</summary>
    public bool Active
    {
        get => HitFeedbacks.IsOn(this);
        set => HitFeedbacks.SetActive(this, value);
    }

    /// <summary>The look shown; write one that has every field set to change it.</summary>
    public HitFeedbackStyle Style
    {
        get => _style;
        set
        {
            // An invalid style is logged and the old one stays shown.
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            var problem = value.Problem();
            if (problem != null)
            {
                Plugin.Error("ui-hit-feedback-style-refused", $"{Id}: hit feedback style refused: {problem}.");
                return;
            }

            _style = value;
            HitFeedbacks.Restyle(this);
        }
    }

    private HitFeedbackStyle _style;
    private int _spread;

    /// <summary>Pulses the hit feedback for that kind of hit.</summary>
    public void Pulse(HitKind kind = HitKind.Hit)
    {
        if (Active)
            HitFeedbacks.Pulse(kind);
    }

    /// <summary>A number on the HUD, not tied to a point in the world.</summary>
    public void Show(float amount, HitKind kind = HitKind.Hit)
    {
        if (!Active)
            return;
        var spread = _spread++;
        // x takes five steps of 7 from 36 and y four steps of 9 from 14. For example, spread 0
        // gives (36, 14), 1 gives (57, 41) and 2 gives (43, 32), so consecutive numbers rarely
        // stack.
        HitFeedbacks.Number(0L, amount, kind, 36f + spread * 13 % 5 * 7f, 14f + spread * 7 % 4 * 9f, 0f, false);
    }

    /// <summary>A number in the world at that point.</summary>
    public void ShowAt(Vector3 at, float amount, HitKind kind = HitKind.Hit)
    {
        if (!Active)
            return;
        // Key 0 ties the number to no hit, so Adjust cannot reach it.
        HitFeedbacks.Number(0L, amount, kind, at.x, at.y, at.z, true);
        if (kind == HitKind.Kill)
            HitFeedbacks.Killed(at);
    }

    /// <summary>Gives it up for good; asking twice is the same as once.</summary>
    public void Remove() => HitFeedbacks.Remove(this);
}

/// <summary>The mods' hit feedbacks; several can be around, the one switched on last leads.</summary>
internal static class HitFeedbacks
{
    internal static HitFeedback Add(HitFeedback feedback)
    {
        // Ids are compared ordinally and must be unique; a duplicate returns null. The setting and
        // the view are made once and shared by every feedback. If the view cannot be added,
        // nothing is registered.
        if (Registered.ContainsKey(feedback.Id))
        {
            Plugin.Error("ui-hit-feedback-not-added-name-already", $"{feedback.Id}: hit feedback not added: the name is already taken.");
            return null;
        }

        LocalHits.Ensure();
        _enabled ??= ForgeCore.Settings.Bind("EvtaNix.ForgeCore", "HitFeedback", "Enabled",
            true, "Shows the damage numbers, hit marker and kill marks that mods such as Forge Frames switch on. Turn off to hide them in every mod.");
        _view ??= Hud.Add<HitFeedbackView>(ModIds.Join("EvtaNix.ForgeCore", "HitFeedback"), new HitFeedbackView(), new HudSlot(HudRegion.World, 0, 0f, 0f));
        if (_view == null)
            return null;
        Registered.Add(feedback.Id, feedback);
        return feedback;
    }

    internal static bool IsOn(HitFeedback feedback) => Scopes.IsOn(feedback);

    /// <summary>
    /// Turning on an unregistered or removed feedback is ignored, and so is a switch that changes
    /// nothing. When nobody is left on, the book is cleared; otherwise the leader's style is
    /// applied.
    /// </summary>
    internal static void SetActive(HitFeedback feedback, bool on)
    {
        if (on && !Registered.ContainsKey(feedback.Id))
            return;
        if (!Scopes.Set(feedback, on))
            return;
        var now = Scopes.Current;
        if (now == null)
            Book.Clear();
        else
            Restyle(now);
    }

    internal static void Restyle(HitFeedback feedback)
    {
        if (!ReferenceEquals(Scopes.Current, feedback))
            return;
        var style = feedback.Style;
        // Replacing the book drops every number on screen, so it happens only when the capacity
        // changes. Timings are updated in place.
        if (Book.Numbers.Capacity != style.MaxNumbers)
            Book = new HitFeedbackBook(style.MaxNumbers);
        Book.Numbers.Seconds = style.NumberSeconds;
        Book.Numbers.MergeSeconds = style.MergeSeconds;
    }

    internal static void Remove(HitFeedback feedback)
    {
        SetActive(feedback, false);
        // Only this instance's own entry is removed, never another feedback filed under the same
        // Id.
        if (Registered.TryGetValue(feedback.Id, out var still) && ReferenceEquals(still, feedback))
            Registered.Remove(feedback.Id);
    }

    /// <summary>The style being shown, or none when nobody has it.</summary>
    internal static HitFeedbackStyle Live
    {
        get
        {
            var now = Scopes.Current;
            // Null when the setting is off, nobody is on, or no feedback was ever added.
            return _enabled != null && _enabled.Value && now != null ? now.Style : null;
        }
    }

    /// <summary>Whether the feedback owner has any look to show on a mod's own hits.</summary>
    internal static bool WantsLocalHits
    {
        get
        {
            var style = Live;
            return style != null && style.LocalHits;
        }
    }

    /// <summary>
    /// Starts at 8, the default MaxNumbers.
    /// </summary>
    internal static HitFeedbackBook Book { get; private set; } = new(8);

    private static readonly System.Collections.Generic.Dictionary<string, HitFeedback> Registered =
        new(System.StringComparer.Ordinal);
    private static readonly ScopeSwitches<HitFeedback> Scopes = new();
    private static ConfigEntry<bool> _enabled;
    private static HitFeedbackView _view;

    private static int CurrentFrame => UnityEngine.Time.frameCount;

    internal static void Pulse(HitKind kind) => Book.Pulse(kind, ForgeCore.Frame.GameTime, CurrentFrame);

    internal static void Number(long key, float amount, HitKind kind, float x, float y, float z, bool world)
    {
        // Zero, negative and NaN amounts show nothing.
        if (amount <= 0f || float.IsNaN(amount))
            return;
        Book.Numbers.Add(key, ForgeCore.Frame.GameTime, amount, kind, x, y, z, world);
    }

    /// <summary>
    /// The kill mark sits 0.2 above the point.
    /// </summary>
    internal static void Killed(Vector3 at) => Book.Killed(ForgeCore.Frame.GameTime, at.x, at.y + 0.2f, at.z);

    /// <summary>The feedback owner's local instruction for a hit this client has made itself.</summary>
    internal static void LocalHit(long key, float amount, Vector3 at, bool critical)
    {
        if (!WantsLocalHits)
            return;
        Number(key, amount, critical ? HitKind.Critical : HitKind.Hit, at.x, at.y, at.z, true);
        Pulse(critical ? HitKind.Critical : HitKind.Hit);
    }

    /// <summary>Makes a still-fresh number show the damage that was really done; false when there isn't one.</summary>
    internal static bool Adjust(long key, float delta)
    {
        return WantsLocalHits && Book.Numbers.Adjust(key, delta, HitKind.Hit);
    }

    /// <summary>The feedback owner's local instruction for a kill this client has made itself.</summary>
    internal static void LocalKill(bool known, Vector3 at)
    {
        if (!WantsLocalHits)
            return;
        if (known)
            Killed(at);
        Pulse(HitKind.Kill);
    }

    /// <summary>Pulses for a hit judged critical after the fact and marks its number critical.</summary>
    internal static void Critical(long key)
    {
        if (!WantsLocalHits)
            return;
        Pulse(HitKind.Critical);
        // A delta of zero keeps the amount and only marks the number critical.
        Book.Numbers.Adjust(key, 0f, HitKind.Critical);
    }

    internal static void Clear() => Book.Clear();
}

/// <summary>Draws what <see cref="HitFeedbacks"/> left behind.</summary>
internal sealed class HitFeedbackView : HudWidget
{
    private HudCanvas _canvas;
    private bool _drawn;

    internal override void Build(HudElement hud)
    {
        _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
    }

    /// <summary>
    /// Draws the live style's numbers, marker and kill marks. With no style, or the setting off,
    /// what was drawn is cleared once.
    /// </summary>
    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas == null) return;
        var style = HitFeedbacks.Live;
        if (style == null || hud.HalfWidth <= 0f)
        {
            if (_drawn && _canvas.Begin()) { _canvas.End(); _drawn = false; }
            return;
        }
        if (!_canvas.Begin()) return;
        _drawn = true;
        var book = HitFeedbacks.Book;
        float hw = hud.HalfWidth, hh = hud.HalfHeight;
        var unit = _canvas.Unit;
        var world = WorldView.Read(out var clip, out _);

        if (style.Numbers)
        {
            var numbers = book.Numbers;
            for (var i = 0; i < numbers.Capacity; i++)
            {
                if (!numbers.Fresh(i, now)) continue;
                ref readonly var n = ref numbers[i];
                var t = Ease.Clamp01((now - n.At) / numbers.Seconds);
                float x, y;
                if (n.World)
                {
                    if (!world || !Project(in clip, n.X, n.Y, n.Z, hw, hh, out x, out y)) continue;
                }
                else
                {
                    x = n.X * unit;
                    y = n.Y * unit;
                }
                // The number rises as it ages and fades over its last part.
                y += style.Rise * unit * Ease.OutCubic(t);
                var colour = n.Kind == HitKind.Critical ? style.CriticalColour
                    : n.Kind == HitKind.Kill ? style.KillColour : style.NumberColour;
                colour = UIKitColors.Faded(colour, 1f - Ease.InCubic(t));
                _canvas.Text(NumberText.Count((int)MathF.Round(n.Amount)), x, y, style.NumberPx, colour, HudAlign.Centre, n.Kind != HitKind.Hit);
            }
        }

        var pulseAge = now - book.PulseAt;
        if (pulseAge >= 0f && pulseAge < HitFeedbackBook.PulseSeconds)
        {
            var t = pulseAge / HitFeedbackBook.PulseSeconds;
            if (style.HitMarker) DrawMarker(_canvas, book.PulseKind, t, style);
            if (style.KillConfirm && book.PulseKind == HitKind.Kill) DrawConfirm(_canvas, t, style.KillColour);
        }

        if (style.KillMark && world)
        {
            for (var i = 0; i < book.Kills.Length; i++)
            {
                ref readonly var kill = ref book.Kills[i];
                var age = now - kill.At;
                if (!kill.Used || age < 0f || age >= HitFeedbackBook.KillSeconds) continue;
                if (!Project(in clip, kill.X, kill.Y, kill.Z, hw, hh, out var x, out var y)) continue;
                DrawKill(_canvas, x, y, age / HitFeedbackBook.KillSeconds, style.KillColour);
            }
        }
        _canvas.End();
    }

    private static bool Project(in ClipTransform clip, float wx, float wy, float wz, float hw, float hh, out float x, out float y)
    {
        x = y = 0f;
        if (!clip.ToViewport(wx, wy, wz, out var u, out var v))
            return false;
        // Points up to 5% beyond the viewport still draw, so numbers at the screen edge are not
        // cut off at once.
        if (u < -0.05f || u > 1.05f || v < -0.05f || v > 1.05f)
            return false;
        (x, y) = ScreenMath.ViewportToHud(u, v, hw, hh);
        return true;
    }

    private static void DrawKill(HudCanvas canvas, float x, float y, float t, Color kill)
    {
        // The kill mark shrinks from 11 at t = 0 to 4.4 at t = 1.
        var size = 11f * (1f - 0.6f * Ease.InCubic(t));
        // It flashes bright for the first fifth of its life, then fades the kill colour to nothing
        // at t = 1.
        var colour = t < 0.2f ? UIKitColors.Faded(UIKitColors.Bright, 0.9f) : UIKitColors.Faded(kill, 0.75f * (1f - t));
        canvas.Line(x, y + size, x + size, y, 1.5f, colour);
        canvas.Line(x + size, y, x, y - size, 1.5f, colour);
        canvas.Line(x, y - size, x - size, y, 1.5f, colour);
        canvas.Line(x - size, y, x, y + size, 1.5f, colour);
        canvas.Sprite(UIKitSprites.Pixel, x, y, 3f, 3f, colour, 45f);
    }

    private static void DrawConfirm(HudCanvas canvas, float t, Color kill)
    {
        var colour = UIKitColors.Faded(kill, 0.85f * (1f - Ease.InCubic(t)));
        canvas.Line(22.5f, 9.5f, 31.5f, 18.5f, 1.5f, colour);
        canvas.Line(20.5f, 18.5f, 29.5f, 9.5f, 1.5f, colour);
    }

    private static void DrawMarker(HudCanvas canvas, HitKind kind, float t, HitFeedbackStyle style)
    {
        var kill = kind == HitKind.Kill;
        var colour = kind == HitKind.Critical ? style.CriticalColour : kill ? style.KillColour : style.MarkerColour;
        colour = UIKitColors.Faded(colour, 1f - Ease.InCubic(t));
        // A hit's legs grow from 9 to 14 and are 9 long; a kill's grow from 12 to 22 and are 13
        // long.
        var inner = (kill ? 12f : 9f) + Ease.OutCubic(t) * (kill ? 10f : 5f);
        var outer = inner + (kill ? 13f : 9f);
        const float dx = 0.70710677f;
        const float dy = 0.70710677f;
        for (var leg = 0; leg < 4; leg++)
        {
            // Bit 0 picks the x side and bit 1 the y side, giving one leg per diagonal; dx and dy
            // are cos 45°.
            var qx = (leg & 1) == 0 ? -1f : 1f;
            var qy = (leg & 2) == 0 ? -1f : 1f;
            canvas.Line(qx * inner * dx, qy * inner * dy, qx * outer * dx, qy * outer * dy,
                kill ? 3f : 2f, colour);
        }
    }
}
