using BepInEx.Unity.IL2CPP.Utils;
using ForgeCore;
using GTFO.API;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace ForgeUI;

// ======================== Hud ========================

internal static class Hud
{
    internal const float Gap = 12f;

    private static readonly Registry<HudElement> Registered = new();
    private static readonly HudLayout Layout = new();
    private static readonly List<Anchor> Anchors = new();
    internal static int PiecesAdded;
    private static PUI_Inventory _list;
    private static TextMeshPro _text;
    internal static string AloneMod;
    internal static PUI_Inventory List => _list;
    /// <summary>
    /// This is zero until the game's text has been captured.
    /// </summary>
    internal static float FontSize => _text != null ? _text.fontSize : 0f;

    private sealed class Anchor
    {
        internal Renderer Renderer;
        internal Bounds Bounds;
        internal bool Visible;
    }

    private static Material _material;
    private static int _layer;
    private static int _sortingLayer;
    private static int _order;
    private static Vector3 _textScale;
    private static bool _healthDrawn;
    private static Matrix4x4 _matrix;

    private const float Rescan = 0.5f;
    private static float _nextScan;

    private const float RendererRescan = 2f;
    private static float _nextRendererScan;

    private static HudBox? _weaponList;
    private static HudBox? _vitals;
    private static float _barCentre, _barWidth;
    private static float _lastTick;
    private static HudScene _scene;
    internal static HudScene Scene => _scene;
    internal static TMP_FontAsset GameFace { get; private set; }
    internal static Material GameMaterial { get; private set; }
    private static readonly UIKitFonts.Set[] _faces = new UIKitFonts.Set[2 * 8];
    private static readonly bool[] _facesAsked = new bool[2 * 8];
    internal static UIKitFonts.Set KitFaces => Faces(UIKitFont.Tech);
    internal static UIKitFonts.Set Faces(UIKitFont face, bool wide = false)
    {
        // Only faces 1 to 7 are cached. Wide faces take the upper half of the 16 slots, so face 3
        // wide uses key 11.
        int at = (byte)face;
        if (at <= 0 || at >= 8) return null;
        int key = at + (wide ? 8 : 0);
        if (_facesAsked[key]) return _faces[key];
        // The slot is not marked as asked while the game font is missing, so a later call can
        // still build it. Once asked, even a null result is kept.
        if (GameFace == null || GameMaterial == null) return null;
        _facesAsked[key] = true;
        return _faces[key] = UIKitFonts.For(GameFace, GameMaterial, wide ? 10 : 5, face);
    }
    internal static int ScreenVersion => HudScreen.Version;

    internal static IReadOnlyList<HudElement> Elements => Registered.Ordered;
    internal static HudElement Add(HudElement element)
    {
        var clash = Registered.Add(element.Id, element);
        // A clashing id leaves both the registry and the layout untouched, and the caller gets
        // null.
        if (clash != null) { Plugin.Error("ui-hud-element-not-added", "HUD element not added: " + clash + "."); return null; }
        element.IsRegistered = true;
        Layout.Add(element.Entry);
        return element;
    }
    internal static T Add<T>(string id, T widget, HudSlot slot) where T : HudWidget
    {
        var element = Add(new HudElement(id, widget, slot));
        if (element == null) return null;
        // The widget is tied to its element only once registration has worked, so a rejected
        // widget has no element.
        widget.Element = element;
        element.Font = widget.DefaultFont;
        return widget;
    }
    internal static void Remove(HudElement element)
    {
        // This only goes ahead if the id still maps to this very element, so a stale handle cannot
        // pull out a newer element that took the same id.
        if (!Registered.Remove(element.Id, element)) return;
        element.IsRegistered = false;
        Layout.Remove(element.Entry);
        element.Discard();
        HudDraw.Forget();
    }
    internal static void SetSlot(HudElement element, HudSlot slot)
    {
        int priority = element.Entry.Slot.Priority;
        element.Entry.Slot = slot;
        // Only a priority change moves elements in the order. A new size alone keeps the element
        // in place.
        if (slot.Priority != priority) Layout.Reorder();
    }
    internal static string N(float n) => HudBox.N(n);

    private static bool HealthDrawn(PUI_LocalPlayerStatus status)
        => Drawn(status.m_health1) || Drawn(status.m_health2);

    private static bool Drawn(SpriteRenderer sprite)
        => !sprite.Gone() && sprite.enabled && sprite.gameObject.activeInHierarchy;

    internal static void Extend(Bounds bounds, Matrix4x4 m, ref float left, ref float bottom, ref float right, ref float top)
    {
        Vector3 lo = bounds.min, hi = bounds.max;
        // A renderer with no extent in both x and y, such as an empty text mesh, is skipped, since
        // its lone point would drag the box out to its origin.
        if (hi.x - lo.x <= 1e-6f && hi.y - lo.y <= 1e-6f) return;
        // All eight corners go through the matrix because a rotated box's extremes can sit at any
        // corner. Only the x and y rows are used, and the projective row is ignored.
        for (int corner = 0; corner < 8; corner++)
        {
            float x = (corner & 1) == 0 ? lo.x : hi.x;
            float y = (corner & 2) == 0 ? lo.y : hi.y;
            float z = (corner & 4) == 0 ? lo.z : hi.z;
            float px = m.m00 * x + m.m01 * y + m.m02 * z + m.m03;
            float py = m.m10 * x + m.m11 * y + m.m12 * z + m.m13;
            left = Math.Min(left, px);
            right = Math.Max(right, px);
            bottom = Math.Min(bottom, py);
            top = Math.Max(top, py);
        }
    }

    /// A list rebuild says everything was hidden all at once, so put what is
    /// written back in step.
    private static void HideAll(IReadOnlyList<HudElement> elements)
    {
        for (int i = 0; i < elements.Count; i++)
        {
            var root = elements[i].RootObject;
            if (root != null && root.activeSelf) root.SetActive(false);
            elements[i].WrittenActive = false;
        }
    }

    private static void Build(HudElement element, PUI_Inventory list)
    {
        // Any earlier root is destroyed first, so a rebuild never leaves two copies under the
        // list.
        element.Discard();
        HudDraw.Forget();
        var root = new GameObject("ForgeUI.Hud." + element.Id) { layer = _layer };
        root.transform.SetParent(list.transform, false);
        GameHud.Own(root);
        // The root is built inactive so pieces the callback adds do not show before the element is
        // placed.
        root.SetActive(false);
        element.Attach(root, list);
        try
        {
            element.BuildCallback(element);
        }
        catch (Exception error)
        {
            Plugin.Error("ui-hud-element-failed-build-stays-off", "HUD element '" + element.Id + "' failed to build and stays off on this HUD: " + error);
            // Fail remembers this list, so BuiltFor reports it as handled and the build is not
            // retried on this HUD.
            element.Fail(list);
        }
    }

    internal static TextMeshPro Text(Transform parent)
    {
        var template = _text ?? throw new InvalidOperationException("the HUD has no text to copy");
        // Bumping the count makes every element recollect its renderers on its next measurement.
        PiecesAdded++;
        var copy = UnityEngine.Object.Instantiate(template.gameObject, parent);
        copy.name = "Text";
        NativeUi.StripLocalization(copy);
        var text = copy.GetComponent<TextMeshPro>()
                   ?? throw new InvalidOperationException("the HUD text copy has no TextMeshPro");
        // The copy carries every component on the template, and a few of
        // those belong to text the game was meant to fuss over — a
        // localization feed most of all, which writes its own words back
        // over whatever we put here a frame later.
        StripExtraLayers(copy, text);
        text.richText = true;
        text.enableAutoSizing = false;
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Overflow;
        text.SetText("", true);
        text.enabled = true;
        var renderer = copy.GetComponent<MeshRenderer>();
        if (renderer != null) renderer.enabled = true;
        if (!copy.activeSelf) copy.SetActive(true);
        copy.transform.localRotation = Quaternion.identity;
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localScale = _textScale;
        // A left-middle pivot with left alignment makes text grow rightwards from its position,
        // centred on it vertically.
        text.rectTransform.pivot = new Vector2(0f, 0.5f);
        // The rect is divided by the scale so it comes out 600 by 40 in the parent's units. With a
        // scale of 0.5 the size delta is 1200 by 80.
        text.rectTransform.sizeDelta = new Vector2(600f / _textScale.x, 40f / _textScale.y);
        text.alignment = TextAlignmentOptions.MidlineLeft;
        return text;
    }

    /// <summary>Detach every component the copy brought along but does not need.</summary>
    internal static void StripExtraLayers(GameObject copy, TextMeshPro keep)
    {
        // Children are walked from the end because DestroyImmediate takes each one out of the list
        // at once, which would shift the indices still to come.
        for (int i = copy.transform.childCount - 1; i >= 0; i--)
        {
            var child = copy.transform.GetChild(i).gameObject;
            child.SetActive(false);
            UnityEngine.Object.DestroyImmediate(child);
        }
        foreach (var behaviour in copy.GetComponents<Behaviour>())
        {
            // The native pointer is compared rather than the wrapper object, since the kept
            // component may come back as a different managed wrapper.
            if (behaviour == null || behaviour.Pointer == keep.Pointer) continue;
            behaviour.enabled = false;
            UnityEngine.Object.DestroyImmediate(behaviour);
        }
    }

    internal static SpriteRenderer Sprite(Transform parent, Sprite sprite, int order)
    {
        PiecesAdded++;
        var copy = new GameObject("Sprite") { layer = _layer };
        copy.transform.SetParent(parent, false);
        var renderer = copy.AddComponent<SpriteRenderer>();
        renderer.sprite = sprite;
        if (_material != null) renderer.sharedMaterial = _material;
        renderer.sortingLayerID = _sortingLayer;
        // The order is relative to the game's own sorting order, so pieces stack among the list's
        // sprites.
        renderer.sortingOrder = _order + order;
        return renderer;
    }
    internal static bool HasGlyph(char c)
        => _text != null && _text.font != null && _text.font.HasCharacter(c, searchFallbacks: true);

    /// <summary>
    /// With no list, measurement falls back to the last stored matrix.
    /// </summary>
    internal static Matrix4x4 ListSpace => _list != null ? _list.transform.worldToLocalMatrix : _matrix;
    private static nint _vitalsFor;
    private static float _nextVitalScan;
    private static readonly List<Renderer> VitalRenderers = new();

    /// <summary>
    /// Once a frame: ticks the readings that follow the weapon list, captures the game's weapon
    /// list when it is new (its text, material, layer and order), measures the strip and the
    /// game's own list and vitals on it, lays the elements out, builds each on this list, prepares
    /// them, lays them out again for what preparing changed, then places, ticks and measures each.
    /// </summary>
    internal static void Update()
    {
        if (PatchGroups.Has(PatchGroup.Inventory)) UIKit.InventoryReading.Tick();
        if (PatchGroups.Has(PatchGroup.Pickups)) UIKit.PickupsReading.Tick();

        float now = Frame.GameTime;
        // The first frame, and one after a pause in frames, ticks with no time passed.
        float dt = _lastTick > 0f ? Math.Max(0f, now - _lastTick) : 0f;
        _lastTick = now;
        var elements = Registered.Ordered;
        if (elements.Count == 0) return;

        var list = Capture(now, elements);
        if (list == null) return;
        HudScreen.Measure(list);
        // Nothing is placed before the strip's first settled measurement.
        if (HudScreen.HalfWidth <= 0f || HudScreen.HalfHeight <= 0f) return;
        _matrix = list.transform.worldToLocalMatrix;

        float unit = HudScreen.HalfHeight / 540f;
        MeasureGame(list, now);
        var hidden = GameHud.Claims.Hidden;
        _scene = new HudScene
        {
            Screen = new HudBox(HudScreen.CentreX - HudScreen.HalfWidth, HudScreen.CentreY - HudScreen.HalfHeight,
                HudScreen.CentreX + HudScreen.HalfWidth, HudScreen.CentreY + HudScreen.HalfHeight),
            Margin = Plugin.HudSafeMargin * unit,
            OffsetX = Plugin.HudOffsetX * unit,
            OffsetY = Plugin.HudOffsetY * unit,
            WeaponList = _weaponList,
            Vitals = _vitals,
            BarCentre = _barCentre,
            // A part the mods hid leaves its room free to them.
            WeaponListFree = (hidden & GameHudPart.WeaponList) != 0,
            VitalsFree = (hidden & GameHudPart.Vitals) != 0 || !_healthDrawn,
        };

        Lay(elements);
        for (int i = 0; i < elements.Count; i++)
            if (!elements[i].BuiltFor(list)) Build(elements[i], list);
        for (int i = 0; i < elements.Count; i++) elements[i].Prepare(now);
        // Preparing may show, hide or resize an element, so the layout is set out again.
        Lay(elements);
        for (int i = 0; i < elements.Count; i++)
        {
            var element = elements[i];
            if (!Place(element)) continue;
            element.Tick(now, dt);
            element.MeasureDrawn(now);
        }
    }

    /// <summary>Tells each entry whether it shows and how big the strip is, then lays them all out.</summary>
    private static void Lay(IReadOnlyList<HudElement> elements)
    {
        for (int i = 0; i < elements.Count; i++)
        {
            var element = elements[i];
            element.Entry.Shown = element.Visible && !element.Faulted && (AloneMod == null || element.Mod == AloneMod);
            element.HalfWidth = HudScreen.HalfWidth;
            element.HalfHeight = HudScreen.HalfHeight;
            element.BarWidth = _barWidth;
        }
        Layout.Place(_scene);
    }

    /// <summary>
    /// Switches an element's root on where the layout placed it and off otherwise, and moves it,
    /// writing only what changed; whether it is on.
    /// </summary>
    private static bool Place(HudElement element)
    {
        var root = element.RootObject;
        if (root == null) return false;
        var entry = element.Entry;
        bool active = entry.Shown && !HudFocus.Away && entry.State is LayoutState.Placed or LayoutState.Free;
        if (element.WrittenActive != active)
        {
            root.SetActive(active);
            element.WrittenActive = active;
        }
        if (!active) return false;
        var at = new Vector3(entry.RootX, entry.RootY, 0f);
        if (element.WrittenPosition != at)
        {
            root.transform.localPosition = at;
            element.WrittenPosition = at;
        }
        return true;
    }

    /// <summary>
    /// The game's weapon list, with what the elements copy from it: a text to copy, the sprites'
    /// material, sorting layer and order, and the layer. A new list hides every element until each
    /// is built on it; a missing one is looked for again every <see cref="Rescan"/> seconds.
    /// </summary>
    private static PUI_Inventory Capture(float now, IReadOnlyList<HudElement> elements)
    {
        var list = GuiManager.PlayerLayer?.Inventory;
        if (list == null || list.WasCollected)
        {
            if (_list != null) HideAll(elements);
            _list = null;
            return null;
        }
        if (_list != null && _list.Pointer == list.Pointer && _text != null && !_text.WasCollected) return _list;
        if (now < _nextScan) return null;
        _nextScan = now + Rescan;

        TextMeshPro text = null;
        foreach (var candidate in list.GetComponentsInChildren<TextMeshPro>(true))
            if (candidate != null && !Ours(candidate.transform, list.transform)) { text = candidate; break; }
        if (text == null) return null;
        SpriteRenderer sprite = null;
        foreach (var candidate in list.GetComponentsInChildren<SpriteRenderer>(true))
            if (candidate != null && !Ours(candidate.transform, list.transform)) { sprite = candidate; break; }

        bool fresh = _list == null || _list.Pointer != list.Pointer;
        _list = list;
        _text = text;
        // The copy's scale in the list's own units, whatever stands between them.
        var own = text.transform.lossyScale;
        var under = list.transform.lossyScale;
        _textScale = new Vector3(under.x != 0f ? own.x / under.x : 1f, under.y != 0f ? own.y / under.y : 1f, under.z != 0f ? own.z / under.z : 1f);
        _material = sprite != null ? sprite.sharedMaterial : null;
        _sortingLayer = sprite != null ? sprite.sortingLayerID : 0;
        _order = sprite != null ? sprite.sortingOrder : 0;
        _layer = list.gameObject.layer;
        GameFace = text.font;
        GameMaterial = text.fontSharedMaterial;
        _nextRendererScan = 0f;
        if (fresh)
        {
            HudScreen.Reset();
            HideAll(elements);
        }
        return list;
    }

    /// <summary>Whether a piece is one of the elements' own, under a root they made.</summary>
    private static bool Ours(Transform piece, Transform list)
    {
        for (var t = piece; t != null && t.Pointer != list.Pointer; t = t.parent)
            if (t.gameObject.name.StartsWith("ForgeUI.", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Measures the game's own weapon list and vitals on the strip: the list from its renderers
    /// (collected again every <see cref="RendererRescan"/> seconds), the vitals through the strip's
    /// camera, each kept steady by <see cref="HudBoxes.Settle"/>.
    /// </summary>
    private static void MeasureGame(PUI_Inventory list, float now)
    {
        if (now >= _nextRendererScan)
        {
            _nextRendererScan = now + RendererRescan;
            Anchors.Clear();
            foreach (var renderer in list.GetComponentsInChildren<Renderer>(true))
                if (renderer != null && !Ours(renderer.transform, list.transform))
                    Anchors.Add(new Anchor { Renderer = renderer });
        }

        float left = float.MaxValue, bottom = float.MaxValue, right = float.MinValue, top = float.MinValue;
        var space = list.transform.worldToLocalMatrix;
        foreach (var anchor in Anchors)
        {
            var renderer = anchor.Renderer;
            anchor.Visible = !renderer.Gone() && renderer.enabled && renderer.gameObject.activeInHierarchy;
            if (!anchor.Visible) continue;
            anchor.Bounds = renderer.bounds;
            Extend(anchor.Bounds, space, ref left, ref bottom, ref right, ref top);
        }
        _weaponList = HudBoxes.Settle(_weaponList, right >= left ? new HudBox(left, bottom, right, top) : null);

        var status = GuiManager.PlayerLayer?.m_playerStatus;
        if (status == null || status.WasCollected)
        {
            _vitals = null;
            _healthDrawn = false;
            return;
        }
        if (status.Pointer != _vitalsFor || now >= _nextVitalScan)
        {
            _vitalsFor = status.Pointer;
            _nextVitalScan = now + RendererRescan;
            VitalRenderers.Clear();
            foreach (var renderer in status.GetComponentsInChildren<Renderer>(true))
                if (renderer != null) VitalRenderers.Add(renderer);
        }
        _healthDrawn = HealthDrawn(status);
        left = bottom = float.MaxValue;
        right = top = float.MinValue;
        foreach (var renderer in VitalRenderers)
            if (!renderer.Gone() && renderer.enabled && renderer.gameObject.activeInHierarchy)
                HudScreen.Project(renderer.bounds, ref left, ref bottom, ref right, ref top);
        _vitals = HudBoxes.Settle(_vitals, right >= left ? new HudBox(left, bottom, right, top) : null);
        if (_vitals is { } box)
        {
            _barCentre = (box.Left + box.Right) / 2f;
            _barWidth = box.Width / 2f;
        }
    }
}

// ======================== HudElement ========================

public sealed class HudElement
{
    private UnityEngine.Renderer[] _renderers;
    private int _piecesSeen;
    private const float MeasureEvery = 0.25f;
    private const float CollectEvery = 1f;
    private float _nextCollect;
    private UnityEngine.GameObject _root;
    private PUI_Inventory _builtFor;
    private UITexts _texts;
    internal string Show(UIText text) => text != null ? text.In(Texts) : string.Empty;
    internal UITexts Texts => _texts ??= UIKit.Mod(Mod).Texts;
    private PUI_Inventory _failedFor;
    private float _nextDrawn;
    private bool _drawnExact;

    // A game that does not ask the HUD about an element keeps the state of
    // its last asking, and the builder never hears about it changing.
    internal bool? WrittenActive;
    internal Vector3? WrittenPosition;

    internal HudElement(string id, System.Action<HudElement> build, HudSlot slot)
    {
        Id = id;
        (Mod, Name) = ModIds.Split(id);
        BuildCallback = build;
        Entry = new LayoutEntry(id, slot);
    }

    internal HudElement(string id, HudWidget widget, HudSlot slot)
        : this(id, widget.Build, slot)
        => Widget = widget;

    public string Id { get; }
    public string Mod { get; }
    public string Name { get; }
    public bool Effects { get; set; } = true;
    public bool Visible { get; set; } = true;
    internal float RevealedAt = float.NegativeInfinity;
    internal LayoutEntry Entry { get; }
    internal bool IsRegistered { get; set; }
    public UIKitFont Font { get; set; }
    public float Tilt { get; set; }
    public HudSlot Slot => Entry.Slot;
    public HudRegion Region => Entry.Slot.Region;
    public int FlowX => HudRegions.Flow(Region).Item1;
    public int FlowY => HudRegions.Flow(Region).Item2;
    public void Resize(float width, float height) => Hud.SetSlot(this, Entry.Slot.With(Entry.Slot.Priority, width, height));
    public LayoutState State => Entry.State;
    public HudBox Box => Entry.Box;
    /// <summary>Half of the top strip this element asked for, not of what drew.</summary>
    public float HalfWidth { get; internal set; }

    /// <summary>Half of the top strip's height.</summary>
    public float HalfHeight { get; internal set; }

    /// <summary>
    /// Half the bar's own width — where the ammo bar ends and the weapon
    /// list's position is decided, not merely the strip an element was asked
    /// for.
    /// </summary>
    public float BarWidth { get; internal set; }

    /// <summary>
    /// The map's version, or zero with no map loaded. Unlike the rest of the
    /// top strip this one follows the game's choice, which may not agree
    /// with what you changed it to.
    /// </summary>
    public int ScreenVersion => Hud.ScreenVersion;

    /// <summary>Map a world position into HUD space, and say whether it is behind.</summary>
    public bool WorldToHud(UnityEngine.Vector3 world, out UnityEngine.Vector2 point, out bool behind)
        => HudScreen.WorldToHud(this, world, out point, out behind);

    internal HudWidget Widget { get; set; }
    internal int Generation { get; private set; }
    internal bool Faulted { get; private set; }

    /// Once per list rather than once per element, and before any of them, so
    /// one number does not change between what one of them places and what
    /// the rest are enclosed in.
    internal void Prepare(float now)
    {
        // A faulted element is never prepared again.
        if (Widget == null || Faulted) return;
        try { Widget.Prepare(this, now); }
        catch (Exception error) { Fault(error); }
    }

    internal void Tick(float now, float dt)
    {
        if (Widget == null) return;
        try { Widget.Tick(this, now, dt); }
        catch (Exception error) { Fault(error); }
    }

    private void Fault(Exception error)
    {
        Faulted = true;
        // A fault hides the element, so its place goes to whatever stands next.
        Visible = false;
        Plugin.Error("ui-hud-element-failed-while-updating-stays", "HUD element '" + Id + "' failed while updating and stays off: " + error);
    }

    /// <summary>Say that it changed, and fade its lighting in rather than cut it in.</summary>
    public void Reveal() => RevealedAt = Frame.GameTime;

    /// <summary>The element's own transform, on a HUD it still has one on.</summary>
    public Transform Root => RootObject?.transform;

    /// <summary>The weapon list this element is currently parented under, if any.</summary>
    public PUI_Inventory WeaponList => RootObject != null ? _builtFor : null;

    /// <summary>The height the game draws the list's text at, on the current scale.</summary>
    public float FontSize => Hud.FontSize;

    /// <summary>A size authored against a 20-point font, scaled to FontSize.</summary>
    public float Px(float px) => Hud.FontSize * px / 20f;

    /// <summary>A text field of the game's own, under parent (or the element's root).</summary>
    public TextMeshPro AddText(UnityEngine.Transform parent = null) => Hud.Text(Parent(parent));

    /// <summary>A sprite in the game's layer and material, under parent (or the element's root).</summary>
    public UnityEngine.SpriteRenderer AddSprite(UnityEngine.Sprite sprite, int order = 0, UnityEngine.Transform parent = null)
        => Hud.Sprite(Parent(parent), sprite, order);

    /// <summary>Whether the game's own font has a glyph for this character, walking its fallbacks.</summary>
    public bool HasGlyph(char c) => Hud.HasGlyph(c);

    /// <summary>Drop out of the layout for good.</summary>
    public void Remove() => Hud.Remove(this);

    internal UnityEngine.GameObject RootObject => !_root.Gone() ? _root : null;
    internal System.Action<HudElement> BuildCallback { get; }

    private UnityEngine.Transform Parent(UnityEngine.Transform parent)
        => parent ?? Root ?? throw new System.InvalidOperationException(
            "HUD element '" + Id + "' has no HUD yet; add its pieces from its build callback.");

    internal bool BuiltFor(PUI_Inventory list)
        => (_failedFor != null && _failedFor.Pointer == list.Pointer)
           || (RootObject != null && _builtFor != null && _builtFor.Pointer == list.Pointer);

    internal void Attach(UnityEngine.GameObject root, PUI_Inventory list)
    {
        // Generation goes up on every attach, so code holding pieces from an earlier root can tell
        // that a rebuild happened.
        _root = root; _builtFor = list; _failedFor = null; Generation++;
        _renderers = null;
        _nextDrawn = 0f; _drawnExact = false;   // a fresh root has drawn no such thing yet
        WrittenActive = null; WrittenPosition = null;
        Entry.DrawnWidth = Entry.DrawnHeight = 0f;
    }

    internal void Fail(PUI_Inventory list) { Discard(); _failedFor = list; }

    /// <summary>What the element ships measured rather than a measurement.</summary>
    internal void MeasureDrawn(float now)
    {
        var root = RootObject;
        // A size given through SetDrawn wins for good on this root. Otherwise measuring runs at
        // most every quarter second, and only while the root is active.
        if (_drawnExact || now < _nextDrawn || root == null || !root.activeSelf) return;
        _nextDrawn = now + MeasureEvery;

        float left = float.MaxValue, bottom = float.MaxValue, right = float.MinValue, top = float.MinValue;
        var inverse = Hud.ListSpace;
        // The collection is a tree walk over everything the element owns, and
        // a set that only changes when a sprite does should not re-walk every
        // quarter second to notice, well after that sprite was placed. Every
        // new piece still gets measured, because if one of them cleared the
        // initial state like everything else did the root would stay skinny
        // and half the rows would be clipped.
        if (_renderers == null || _piecesSeen != Hud.PiecesAdded || now >= _nextCollect)
        {
            // Inactive renderers are collected too, so pieces switched on later are measured
            // without a new walk.
            _renderers = root.GetComponentsInChildren<Renderer>(true).ToArray();
            _piecesSeen = Hud.PiecesAdded;
            _nextCollect = now + CollectEvery;
        }
        foreach (var renderer in _renderers)
        {
            if (!renderer.Gone() && renderer.enabled && renderer.gameObject.activeInHierarchy)
                Hud.Extend(renderer.bounds, inverse, ref left, ref bottom, ref right, ref top);
        }
        // If nothing drew, the element claims no room at all.
        if (right < left) { Entry.DrawnWidth = Entry.DrawnHeight = 0f; return; }
        // Both directions, since what hangs off the edge is not part of the
        // allocation: the slot was given to the content's anchor, which is
        // the element's own origin on whichever axis has a direction a
        // region nudge, and may sit anywhere between the ends on the axis
        // anchored between them. The element's own offset earns the origin
        // sitting right where it asked to be put whatever that axis is.
        var place = root.transform.localPosition;
        Entry.DrawnWidth = HudBoxes.Step(Extent(FlowX, left - place.x, right - place.x), 8f);
        Entry.DrawnHeight = HudBoxes.Step(Extent(FlowY, bottom - place.y, top - place.y), 8f);
    }

    /// <summary>Record what the element draws, and take its word over any measurement.</summary>
    internal void SetDrawn(float width, float height)
    {
        _drawnExact = true;
        // Negative sizes are clamped to zero.
        Entry.DrawnWidth = Math.Max(0f, width);
        Entry.DrawnHeight = Math.Max(0f, height);
    }

    /// <summary>
    /// A negative flow counts only what lies below the origin, and a positive one only what lies
    /// above it. Zero doubles the larger side so the content stays centred: with low -30 and high
    /// 50 the result is 100.
    /// </summary>
    static float Extent(int flow, float low, float high)
    {
        if (flow < 0) return Math.Max(0f, -low);
        if (flow == 0) return 2f * Math.Max(Math.Max(0f, -low), Math.Max(0f, high));
        return Math.Max(0f, high);
    }

    internal void Discard()
    {
        // Destroy only takes effect later in the frame, so the root is switched off first to stop
        // it drawing in the meantime.
        if (_root != null && !_root.WasCollected) { _root.SetActive(false); UnityEngine.Object.Destroy(_root); }
        _root = null; _renderers = null; _builtFor = null;
    }
}

public abstract class HudWidget
{
    /// <summary>
    /// Only this assembly can derive widgets.
    /// </summary>
    internal HudWidget() { }

    internal HudElement Element { get; set; }
    public string Id => Element.Id;

    /// <summary>Whether it shows. Turning this off leaves its place to whatever stands next.</summary>
    public bool Visible { get => Element.Visible; set => Element.Visible = value; }
    public HudElement HudElement => Element;
    /// <summary>Say that it changed, and fade its lighting in rather than cut it in.</summary>
    public void Reveal() => Element.Reveal();
    public void Remove() => Element.Remove();
    public UIKitFont Font { get => Element.Font; set => Element.Font = value; }
    internal virtual UIKitFont DefaultFont => UIKitFont.Game;
    private protected string Show(UIText text) => Element.Show(text);

    internal abstract void Build(HudElement hud);

    /// <summary>Once per list update, before anything is built or placed.</summary>
    internal virtual void Prepare(HudElement hud, float now) { }
    internal abstract void Tick(HudElement hud, float now, float dt);
}
