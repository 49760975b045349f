using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;

namespace ForgeUI;

/// <summary>
/// The registry behind <see cref="CrosshairAttachment"/>, and the pieces each
/// attachment is drawn with.
/// </summary>
internal static class CrosshairAttachments
{
    const int MaxTicks = 16;

    static nint _builtFor;
    static Sprite _ringSprite;
    static Sprite _dotSprite;
    static Sprite _markRingSprite;

    static readonly Registry<CrosshairAttachment> Registered = new();
    static readonly Dictionary<CrosshairAttachment, Pieces> Built = new();

    /// <returns>
    /// Whether it was registered; a refusal is logged with the reason.
    /// </returns>
    internal static bool Add(CrosshairAttachment attachment)
    {
        // Returns the reason for a refusal, or null when the attachment was registered.
        var conflict = Registered.Add(attachment.Id, attachment);
        if (conflict is null) return true;
        Plugin.Error("ui-crosshair-attachment-not-added", $"Crosshair attachment not added: {conflict}.");
        return false;
    }

    internal static void Remove(CrosshairAttachment attachment)
    {
        // Only the very instance registered under this id is taken off. Another attachment holding
        // the same id is left alone.
        if (!Registered.Remove(attachment.Id, attachment)) return;
        // The pieces may already have been destroyed along with the HUD.
        if (Built.Remove(attachment, out var pieces) && pieces.Root != null && !pieces.Root.WasCollected)
            UnityEngine.Object.Destroy(pieces.Root);
    }

    /// <summary>
    /// Late in the frame: finds the game's reticle image, builds each registered attachment's
    /// pieces beside it (all over again when the game's reticle is a new one), and places them.
    /// </summary>
    internal static void LateUpdate()
    {
        var attachments = Registered.Ordered;
        if (attachments.Count == 0) return;
        var layer = GuiManager.CrosshairLayer;
        var template = layer != null && !layer.WasCollected ? layer.GetComponentInChildren<Image>(true) : null;
        if (template == null || template.WasCollected) return;
        var parent = template.transform.parent;
        if (parent == null) return;

        // A new reticle drops every piece built beside the old one.
        if (_builtFor != template.Pointer)
        {
            foreach (var pieces in Built.Values)
                if (pieces.Root != null && !pieces.Root.WasCollected) UnityEngine.Object.Destroy(pieces.Root);
            Built.Clear();
            _builtFor = template.Pointer;
        }

        // The canvas the reticle stands on, measured from its centre; its height is 1080 design units.
        var canvas = parent.TryCast<RectTransform>();
        var size = canvas != null ? canvas.rect.size : new Vector2(ForgeCore.Frame.ScreenWidth, ForgeCore.Frame.ScreenHeight);
        if (size.x <= 0f || size.y <= 0f) size = new Vector2(ForgeCore.Frame.ScreenWidth, ForgeCore.Frame.ScreenHeight);
        var unit = size.y / 1080f;
        var centre = template.transform.localPosition;
        var dt = Time.unscaledDeltaTime;
        for (var i = 0; i < attachments.Count; i++)
        {
            var attachment = attachments[i];
            try
            {
                if (!Built.TryGetValue(attachment, out var pieces) || pieces.Root == null || pieces.Root.WasCollected)
                    Built[attachment] = pieces = Build(attachment, template, parent);
                Place(attachment, pieces, centre, size, unit, dt);
            }
            catch (Exception error)
            {
                Plugin.Error("ui-crosshair-attachment-failed", $"Crosshair attachment '{attachment.Id}' failed to draw: {error}");
            }
        }
    }

    /// <summary>
    /// The pieces one attachment is drawn with, each a copy of the game's own
    /// reticle image. Each attachment gets its own copy, so removing one frees
    /// its pieces and the rest keep theirs.
    /// </summary>
    static Pieces Build(CrosshairAttachment attachment, Image template, Transform parent)
    {
        // The sprites are made once and shared by every attachment. Only the root and its images
        // are built per attachment. Ring band: radius 0.94, width 0.03, about 2 pixels of the 128
        // wide.
        _ringSprite ??= NativeUi.Build("ForgeUI.CrosshairRing", 128, 128, 100f,
            (x, y) => RingAlpha(x, y, 128, 0.94f, 0.03f));
        // Width 1 at radius 0.5 fills a solid disc: 8 of the 16 pixels across, with a soft edge.
        _dotSprite ??= NativeUi.Build("ForgeUI.CrosshairDot", MaxTicks, MaxTicks, 100f,
            (x, y) => RingAlpha(x, y, MaxTicks, 0.5f, 1f));
        _markRingSprite ??= NativeUi.Build("ForgeUI.CrosshairMark", 64, 64, 100f,
            MarkAlpha);
        var root = new GameObject("ForgeUI.Crosshair." + attachment.Id)
            { layer = template.gameObject.layer };
        root.AddComponent<RectTransform>();
        root.transform.SetParent(parent, false);
        GameHud.Own(root);

        var pieces = new Pieces { Root = root };
        pieces.Ring = Copy(template, root.transform, _ringSprite, "Ring");
        pieces.Dot = Copy(template, root.transform, _dotSprite, "Dot");
        pieces.Mark = Copy(template, root.transform, _markRingSprite, "Mark");
        // All 16 ticks are built up front. Changing Ticks later only switches them on or off.
        for (var i = 0; i < MaxTicks; i++)
            pieces.Ticks[i] = Copy(template, root.transform, UIKitSprites.Pixel, "Tick" + i);
        return pieces;
    }

    /// <summary>
    /// A copy of the game's reticle image for a sprite of ours, stripped of its
    /// children, of every behaviour but the image, and of its material, and
    /// put back at the centre, hidden.
    /// </summary>
    static Image Copy(Image template, Transform parent, Sprite sprite, string name)
    {
        var copy = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
        copy.name = name;
        // Counting down, because removing a child shifts the later ones. DestroyImmediate makes
        // sure they are gone before the copy is used.
        for (var i = copy.transform.childCount - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(copy.transform.GetChild(i).gameObject);
        // Keeps every Graphic, the Image among them. Other behaviours from the game's reticle are
        // dropped.
        foreach (var behaviour in copy.GetComponents<MonoBehaviour>())
            if (behaviour.TryCast<Graphic>() == null)
                UnityEngine.Object.DestroyImmediate(behaviour);
        var image = copy.GetComponent<Image>();
        image.sprite = sprite;
        image.enabled = true;
        image.material = null;
        image.type = Image.Type.Simple;
        // The reticle never catches pointer clicks.
        image.raycastTarget = false;
        image.rectTransform.anchoredPosition = Vector2.zero;
        image.rectTransform.localRotation = Quaternion.identity;
        image.rectTransform.localScale = Vector3.one;
        // Starts hidden. This matches the false show flags and the zero tick mask in Pieces.
        copy.SetActive(false);
        return image;
    }

    /// <summary>
    /// Puts one attachment's pieces in place for this frame: shown or hidden,
    /// eased towards its tightening, sized and coloured, with its mark
    /// projected onto the screen. Writes only what changed.
    /// </summary>
    static void Place(CrosshairAttachment a, Pieces p, Vector3 centre, Vector2 size, float unit, float dt)
    {
        var visible = a.Visible && !HudFocus.Away;
        // Write only on a change.
        if (p.RootOn != visible)
        {
            if (p.Root.activeSelf != visible) p.Root.SetActive(visible);
            p.RootOn = visible;
        }
        if (!visible) return;

        if (p.RootAt != centre)
        {
            if (p.Root.transform.localPosition != centre) p.Root.transform.localPosition = centre;
            p.RootAt = centre;
        }
        // Tighten is clamped to 0..1 before easing.
        a.Shown = Ease.Damp(a.Shown, Ease.Clamp01(a.Tighten), 6.6666665f, dt);
        // Radius 34, fully tightened, unit 1: 34 * (1 - 0.5) = 17.
        var breadth = a.Radius * (1f - 0.5f * a.Shown) * unit;
        if (p.Colour != a.Colour)
        {
            p.Colour = a.Colour;
            p.Ring.color = p.Dot.color = a.Colour;
            foreach (var tick in p.Ticks) tick.color = a.Colour;
        }

        var drawn = CrosshairRules.Drawn(enabled: true, a.HideWhileAiming,
            UIKit.Inventory.Aiming);

        Show(p.Ring, ref p.RingOn, drawn && a.Ring);
        // Breadth is the radius, so the ring's box is twice it.
        if (drawn && a.Ring) Size(p.Ring, Vector2.zero, breadth * 2f, breadth * 2f, 0f);
        Show(p.Dot, ref p.DotOn, drawn && a.Dot);
        if (drawn && a.Dot) Size(p.Dot, Vector2.zero, 4f * unit, 4f * unit, 0f);

        var ticks = drawn ? Math.Clamp(a.Ticks, 0, MaxTicks) : 0;
        // Hide a tick the reticle stopped needing and is clear of already:
        // every show and every hide is a write.
        if (ticks != 0 || p.TickMask != 0)
            for (var i = 0; i < MaxTicks; i++)
            {
                var on = i < ticks;
                var shown = (p.TickMask >> i & 1) != 0;
                if (on != shown)
                {
                    p.Ticks[i].gameObject.SetActive(on);
                    // on differs from shown here, so flipping the bit records the new state.
                    p.TickMask ^= 1 << i;
                }
                if (!on) continue;
                // From 90, stepping 360/n. Laid round the reticle's breadth,
                // so the ticks shut with the reticle.
                var degrees = 90f - i * 360f / ticks;
                var angle = degrees * 0.017453292f;
                // The tick's centre sits half its length plus a 2-unit gap beyond the breadth.
                // Breadth 34, length 8, unit 1: centre at 40, so the tick spans 36 to 44.
                var ring = breadth + a.TickLength * unit / 2f + 2f * unit;
                Size(p.Ticks[i], new Vector2(Mathf.Cos(angle) * ring, Mathf.Sin(angle) * ring),
                    a.TickLength * unit, 2f * unit, degrees);
            }

        var at = Vector2.zero;
        // Drawn with the reticle pieces but on a switch of its own: a marked
        // spot can lie behind the camera.
        var marked = CrosshairRules.Graphics(
                enabled: true, a.HideWhileAiming, UIKit.Inventory.Aiming,
                marking: false, scoping: false, atlasTicks: 0, a.HasMark) > 0
            && Project(a.MarkAt, size, out at);
        Show(p.Mark, ref p.MarkOn, marked);
        if (!marked) return;
        var colour = a.MarkOk ? UIKitColors.Accent : UIKitColors.Dim;
        if (p.Mark.color != colour) p.Mark.color = colour;
        // The root already stands at the centre, so the mark is placed relative to it.
        Size(p.Mark, at - new Vector2(centre.x, centre.y), 22f * unit, 22f * unit, 0f);
    }

    /// <summary>
    /// Whether the spot is in front of the camera at all, and where on the
    /// canvas that puts it, measured from its centre.
    /// </summary>
    static bool Project(Vector3 world, Vector2 size, out Vector2 at)
    {
        at = default;
        var camera = HudScreen.WorldCamera();
        if (camera == null) return false;
        var viewport = camera.WorldToViewportPoint(world);
        // Zero or negative depth means the spot is at or behind the camera, and no mark is drawn.
        if (viewport.z <= 0f) return false;
        // Viewport 0..1 is mapped onto a canvas measured from its centre. An x of 0.75 on a canvas
        // 1920 wide gives 480.
        at = new Vector2((viewport.x - 0.5f) * size.x, (viewport.y - 0.5f) * size.y);
        return true;
    }

    static void Show(Image image, ref bool shown, bool on)
    {
        if (shown == on) return;
        image.gameObject.SetActive(on);
        shown = on;
    }

    static void Size(Image image, Vector2 at, float width, float height, float degrees)
    {
        var rect = image.rectTransform;
        var size = new Vector2(width, height);
        if (rect.sizeDelta != size) rect.sizeDelta = size;
        if (rect.anchoredPosition != at) rect.anchoredPosition = at;
        var angle = Quaternion.Euler(0f, 0f, degrees);
        if (rect.localRotation != angle) rect.localRotation = angle;
    }

    /// <summary>
    /// A ring or a dot in a square of <paramref name="n"/> pixels: coverage
    /// over a band <paramref name="width"/> thick that ends at
    /// <paramref name="radius"/>, both in halves of the square, with a pixel
    /// of soft edge.
    /// </summary>
    static float RingAlpha(int x, int y, int n, float radius, float width)
    {
        var dx = (x + 0.5f) / n * 2f - 1f;
        var dy = (y + 0.5f) / n * 2f - 1f;
        var distance = MathF.Sqrt(dx * dx + dy * dy);
        var pixel = 2f / n;
        // The band's middle lies at radius - width/2. Coverage is 1 inside the band, 0.5 at its
        // edges, and falls to 0 one pixel outside.
        return Ease.Clamp01((width / 2f - MathF.Abs(distance - radius + width / 2f)) / pixel + 0.5f);
    }

    /// <summary>
    /// The mark: a diamond outline in a 64-pixel square, with its points cut
    /// off.
    /// </summary>
    static float MarkAlpha(int x, int y)
    {
        var u = MathF.Abs((x + 0.5f) / 32f - 1f);
        var v = MathF.Abs((y + 0.5f) / 32f - 1f);
        var radial = u + v;
        // An outline where u + v = 0.85, 0.06 thick to either side, with one pixel of soft edge.
        // Anything past 0.72 on either axis is cut away, which blunts the four points.
        var arc = Ease.Clamp01((0.06f - MathF.Abs(radial - 0.85f)) / (2f / 64f) + 0.5f);
        return MathF.Max(u, v) > 0.72f ? 0f : arc;
    }

    sealed class Pieces
    {
        internal GameObject Root;
        internal Image Ring, Dot, Mark;
        internal readonly Image[] Ticks = new Image[MaxTicks];
        /// <summary>
        /// An alpha of -1 matches no drawn colour, so the first Place always writes the colours.
        /// </summary>
        internal Color Colour = new(0f, 0f, 0f, -1f);
        internal bool? RootOn;
        internal Vector3? RootAt;
        internal bool RingOn, DotOn, MarkOn;
        internal int TickMask;
    }
}
