using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using SNetwork;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace ForgeUI;

/// <summary>
/// A page shown in a menu bar scroll window. Text is written top-down from Cursor, and the routes
/// it adds are removed in Destroy.
/// </summary>
public sealed class MenuBarPage
{
    private readonly Action _closed;
    public string Id { get; }
    public CellMenu.CM_ScrollWindow Window { get; }
    public Transform Root { get; }
    public Vector2 Size { get; }
    public bool IsOpen { get; private set; }
    internal CellMenu.CM_MenuBar? Bar { get; set; }
    private readonly List<RouteKey> _routes = [];
    private readonly CellMenu.CM_PageBase _nativePage;
    private readonly IntPtr _listener;
    private readonly UITexts _texts;
    private static Sprite? _white;

    internal MenuBarPage(string id, UITexts texts, CellMenu.CM_ScrollWindow window, Transform root,
        Vector2 size, Action closed, Action clicked)
    {
        Id = id;
        _texts = texts;
        Window = window;
        Root = root;
        Size = size;
        _closed = closed;
        // The page behind the popup window. Destroy takes this window's click-anywhere listener
        // off this page.
        _nativePage = ((CellMenu.CM_PopupOverlay)window).m_pageBase;
        // The window's native pointer is kept here. RemoveListener matches listeners by pointer,
        // so it needs no managed wrapper of the window.
        _listener = ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)window).Pointer;

        // The window's own close button closes the page.
        foreach (var item in window.GetComponentsInChildren<CellMenu.CM_Item>(true))
        {
            // Every child whose name contains "Cross", in any case, is routed. Each one notifies
            // the menu bar and then closes the page.
            if (item.gameObject.name.Contains("Cross", StringComparison.OrdinalIgnoreCase))
                _routes.Add(Input.Route(item, () => { MenuBar.Notify(id, clicked); Close(); }));
        }
    }

    private bool _layered;
    /// <summary>
    /// Makes the overflow error appear only once per page.
    /// </summary>
    private bool _overflowLogged;

    // The cursor starts at the top and moves down as you write.
    public float Cursor { get; set; }

    /// <summary>
    /// The label gets 60% of the width less a 12-unit gap, and the value gets the rest. For a width
    /// of 500, the label is 288 wide and the value is 200 wide, starting at x 300. The row advances
    /// by the taller of the two plus the gap.
    /// </summary>
    public void AddRow(UIText label, UIText value, float gap = 8f)
    {
        var left = AddText(label);
        var right = AddText(value);

        // Split the width, each rendered at its own size.
        const float split = 0.6f;
        var labelHeight = Place(left, 0, Size.x * split - 12);
        var valueHeight = Place(right, Size.x * split, Size.x - Size.x * split);
        right.alignment = TextAlignmentOptions.TopRight;

        left.transform.localPosition = new Vector3(0, Cursor, 0);
        right.transform.localPosition = new Vector3(Size.x * split, Cursor, 0);
        Advance(Math.Max(labelHeight, valueHeight) + gap);
    }

    // Sizes a label to the width it is drawn at, in its own scale, and
    // returns the height it then takes.
    private float Place(TextMeshPro label, float x, float width)
    {
        // Keeps a zero scale from dividing by zero.
        var scale = Math.Max(0.0001f, label.transform.localScale.x);
        // sizeDelta is in the label's own units. A width of 200 at scale 0.5 becomes 400 local
        // units.
        label.rectTransform.sizeDelta = new Vector2(width / scale, label.rectTransform.sizeDelta.y);
        // Measured at the wrapped width with no height limit, then scaled back to page units. A
        // preferred height of 60 at scale 0.5 returns 30.
        var height = label.GetPreferredValues(label.text, width / scale, float.PositiveInfinity).y * scale;
        label.rectTransform.sizeDelta = new Vector2(width / scale, height / scale);
        return height;
    }

    private void Advance(float amount)
    {
        // Cursor goes negative as rows are added, so -Cursor is the depth written so far.
        Cursor -= amount;
        // Only the first overflow on a page is reported. Text is still added after that.
        if (-Cursor > Size.y && _overflowLogged == false)
        {
            _overflowLogged = true;
            Plugin.Error("ui-menu-bar-page-has-more-text",
                $"Menu bar page '{Id}' has more text than fits the window ({NativeUi.F(Size.y)} units tall); the rest is cut off.");
        }
    }

    // A copy of the window's own heading text, so the page's text has the
    // game's look.
    public TextMeshPro AddText(UIText text)
    {
        // Every text copies the first header's TextMeshPro. Without one, nothing can be added.
        var headers = Window.m_headers;
        var heading = headers != null && headers.Length > 0 && headers[0] != null
            ? headers[0]!.GetComponentInChildren<TextMeshPro>(true)
            : null;

        if (heading == null)
            throw new InvalidOperationException($"menu bar page '{Id}' has no heading text to copy");

        var gameObject = UnityEngine.Object.Instantiate(heading.gameObject, Root)!;
        gameObject.name = "ForgeUI.PageText";
        NativeUi.StripLocalization(gameObject);

        // The copy keeps the heading's active state, which may be off.
        if (gameObject.activeSelf == false)
            gameObject.SetActive(true);

        var label = gameObject.GetComponent<TextMeshPro>()
            ?? throw new InvalidOperationException("the heading text copy has no TextMeshPro");

        // The heading's scale, relative to the page's root.
        var scale = heading.transform.lossyScale.x / Math.Max(0.0001f, Root.lossyScale.x);
        gameObject.transform.localScale = new Vector3(scale, scale, 1);
        gameObject.transform.localRotation = Quaternion.identity;
        gameObject.transform.localPosition = Vector3.zero;
        label.rectTransform.pivot = new Vector2(0, 1);
        // The rect starts at the whole page size in the label's own units. Place and AddLabel
        // narrow it afterwards.
        label.rectTransform.sizeDelta = new Vector2(Size.x / Math.Max(0.0001f, scale), Size.y / Math.Max(0.0001f, scale));

        label.alignment = TextAlignmentOptions.TopLeft;
        label.richText = true;
        label.enableAutoSizing = false;
        label.enableWordWrapping = true;
        // Overflow is used instead of clipping so Place can measure the full wrapped height.
        label.overflowMode = TextOverflowModes.Overflow;
        // Null text shows as empty.
        label.SetText((text ?? UIText.Empty).In(_texts));
        return label;
    }

    /// <summary>
    /// Sits at (x, y) by its top-left pivot and does not move Cursor.
    /// </summary>
    public void AddLabel(UIText text, float x, float y, float width)
    {
        var label = AddText(text);

        // One line, cut with an ellipsis where it does not fit.
        var scale = Math.Max(0.0001f, label.transform.localScale.x);
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.rectTransform.sizeDelta = new Vector2(width / scale, label.rectTransform.sizeDelta.y);

        label.transform.localPosition = new Vector3(x, y, 0);
    }

    // A button made from the menu bar's own item prefab, placed on the page.
    public CellMenu.CM_MenuBarItem AddButton(UIText text, float x, float y, Action onClick, float maxWidth = 560)
    {
        // Checked before anything is instantiated, so a bad call leaves nothing on the page.
        if (onClick == null)
            throw new ArgumentNullException(nameof(onClick));

        var bar = Bar ?? throw new InvalidOperationException($"menu bar page '{Id}' has no menu bar");
        var prefab = bar.m_menuBarItemPrefab ?? throw new InvalidOperationException("the menu bar has no item prefab");
        var gameObject = UnityEngine.Object.Instantiate(prefab, Root)!;
        gameObject.name = "ForgeUI.PageButton";
        NativeUi.StripLocalization(gameObject);

        var item = gameObject.GetComponent<CellMenu.CM_MenuBarItem>()
            ?? throw new InvalidOperationException("the menu bar item prefab has no CM_MenuBarItem");

        item.Setup(bar.m_root, eCM_MenuPage.NotRelevant);
        item.m_alphaTextOnHover = true;
        item.SetText((text ?? UIText.Empty).In(_texts));
        // The width fits the text, up to maxWidth.
        item.CorrectSizeToText(0, maxWidth);
        item.CheckAndSetTextAlpha();

        // The item is raised by half its height. At height 40 and y -100, its position is -80.
        gameObject.transform.localPosition = new Vector3(x, y + item.GetSize().y / 2, 0);
        gameObject.transform.localRotation = Quaternion.identity;
        _routes.Add(Input.Route(item, () =>
        {
            // A failing handler is logged and does not propagate into the input routing.
            try
            {
                onClick();
            }
            catch (Exception ex)
            {
                Plugin.Error("ui-menu-bar-page-button-failed", $"Menu bar page '{Id}' button failed: {ex}");
            }
        }));
        return item;
    }

    // A filled rectangle, its top-left corner at (x, y).
    public void AddRect(float x, float y, float width, float height, Color colour)
    {
        // One sorting step above the window background.
        var component = Fill(Root, colour, 1);
        // The sprite is one unit wide with a centred pivot, so scale gives the size and the
        // position is the centre. A 100×20 rect at (10, -5) is centred at (60, -15).
        component.transform.localPosition = new Vector3(x + width / 2, y - height / 2, 0);
        component.transform.localScale = new Vector3(width, height, 1);
    }

    // A white sprite tinted with the colour, drawn with the window background's
    // material and layer, the given number of steps above it.
    internal SpriteRenderer Fill(Transform parent, Color colour, int order)
    {
        var texture = ForgeVisual.SolidTextures.White;

        // One sprite is shared by all pages. It is remade once its native object has been
        // collected.
        if (_white == null || _white.WasCollected)
            _white = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), texture.width);

        // Copies the window's layer so the fill is drawn by the same camera as the window.
        var gameObject = new GameObject("ForgeUI.PageFill") { layer = Window.gameObject.layer };
        gameObject.transform.SetParent(parent, false);
        var renderer = gameObject.AddComponent<SpriteRenderer>();
        renderer.sprite = _white;
        renderer.color = colour;

        var background = Window.m_background;
        // Without a background, the fill keeps the default material and sorting.
        if (background != null)
        {
            renderer.sharedMaterial = background.sharedMaterial;
            renderer.sortingLayerID = background.sortingLayerID;
            renderer.sortingOrder = background.sortingOrder + order;
        }

        return renderer;
    }

    /// <summary>
    /// Shows the window and opens the page, so its close and Close take it down again.
    /// </summary>
    internal void Show()
    {
        IsOpen = true;
        if (Window != null && Window.WasCollected == false)
            Window.SetVisible(true);
    }

    public void Close()
    {
        if (IsOpen == false)
            return;

        IsOpen = false;

        if (Window != null && Window.WasCollected == false)
            Window.SetVisible(false);

        _closed();
    }

    /// <summary>
    /// Shifts every renderer, inactive ones included, by a relative amount. Repeated calls add up.
    /// </summary>
    internal void Raise(int steps)
    {
        foreach (var renderer in Window.GetComponentsInChildren<Renderer>(true))
            renderer.sortingOrder += steps;
    }

    internal void SetTitle(string title)
    {
        if (Window != null && Window.WasCollected == false)
            Window.SetHeader(RichText.Plain(title));
    }

    internal void Destroy()
    {
        // Routes go first so no click can reach the page while it is being torn down.
        foreach (var route in _routes)
            Input.Unroute(route);

        _routes.Clear();
        Close();
        // Done before the window is destroyed, while the page may still hold the listener.
        RemoveListener(_nativePage, _listener);

        if (Window != null && Window.WasCollected == false)
            UnityEngine.Object.Destroy(Window.gameObject);
    }

    internal static void RemoveListener(CellMenu.CM_PageBase page, IntPtr listener)
    {
        if (page == null || page.WasCollected || page.m_clickAnywhereListeners == null)
            return;

        var list = page.m_clickAnywhereListeners;
        
        // Walks backwards so RemoveAt does not skip entries. Every entry that matches is removed.
        for (var i = list.Count - 1; i >= 0; i--)
            if (list[i] != null && list[i]!.Pointer == listener)
                list.RemoveAt(i);
    }
}

// Font assets made from the bundled kit faces, each falling back to its
// symbol face, then its Chinese face, then the game's own font.
internal static class UIKitFonts
{
    /// <summary>
    /// Point size the glyphs are sampled at. Atlas is the square atlas size in pixels.
    /// </summary>
    private const int Sampling = 48;
    private const int Atlas = 1024;
    internal const int Padding = 5;
    internal const int WorldPadding = 10;
    private const string GlowRegular = "GlowSansSC-Condensed-Medium-common.ttf";
    private const string GlowBold = "GlowSansSC-Condensed-Bold-common.ttf";

    private static bool _loaded;
    private static bool _missing;
    private static readonly string[] Bundled =
    [
        "Rajdhani-Medium.ttf", "Rajdhani-SemiBold.ttf",
        "ForgeUISymbols-Medium.ttf", "ForgeUISymbols-SemiBold.ttf",
        "GlowSansSC-Condensed-Medium-common.ttf", "GlowSansSC-Condensed-Bold-common.ttf",
        "Barlow-Light.ttf", "Barlow-Medium.ttf",
        "NotoSerifRegular.ttf", "NotoSerifSemiBold.ttf", "NotoSerifSCRegularcommon.ttf", "NotoSerifSCSemiBoldcommon.ttf",
        "SairaSemiCondensed-Medium.ttf", "SairaSemiCondensed-SemiBold.ttf", "SairaStencilOne-Regular.ttf",
    ];
    private static readonly Dictionary<string, Font> Files = new(StringComparer.Ordinal);

    internal sealed class Set
    {
        internal TMP_FontAsset? Regular;
        internal TMP_FontAsset? Bold;
    }

    /// <summary>
    /// Keyed by native pointers, padding and face. A cached null Made means the game's font is
    /// used, and the kit face is not tried again.
    /// </summary>
    private static readonly Dictionary<(IntPtr Asset, IntPtr Material, int Padding, UIKitFont Face), (TMP_FontAsset Game, Material Material, Set? Made)> ByGameFont = new();

    // The Latin regular and bold files of a face, and the Chinese ones behind them.
    private static (string Latin, string LatinBold, string Chinese, string ChineseBold) FilesOf(UIKitFont face)
    {
        switch (face)
        {
            case UIKitFont.Barlow:
                return ("Barlow-Light.ttf", "Barlow-Medium.ttf", GlowRegular, GlowBold);
            case UIKitFont.Serif:
                return ("NotoSerifRegular.ttf", "NotoSerifSemiBold.ttf", "NotoSerifSCRegularcommon.ttf", "NotoSerifSCSemiBoldcommon.ttf");
            case UIKitFont.Condensed:
                return ("SairaSemiCondensed-Medium.ttf", "SairaSemiCondensed-SemiBold.ttf", GlowRegular, GlowBold);
            case UIKitFont.Stencil:
                return ("SairaStencilOne-Regular.ttf", "SairaStencilOne-Regular.ttf", GlowBold, GlowBold);
            default:
                return ("Rajdhani-Medium.ttf", "Rajdhani-SemiBold.ttf", GlowRegular, GlowBold);
        }
    }

    // The kit's faces for a game font and material, made once and cached;
    // null when the game's own font is to be used.
    internal static Set? For(TMP_FontAsset game, Material material, int padding = Padding, UIKitFont face = UIKitFont.Tech)
    {
        if (face == UIKitFont.Game)
            return null;

        var key = (game.Pointer, material.Pointer, padding, face);
        // A cached entry is reused only while the game's font and material still exist and any
        // made set still has both assets. Otherwise it is remade.
        if (ByGameFont.TryGetValue(key, out var cached) && cached.Game != null && cached.Material != null
            && (cached.Made == null || cached.Made.Regular != null && cached.Made.Bold != null))
            return cached.Made;

        Set? made = null;
        try
        {
            if (Load())
            {
                var files = FilesOf(face);
                var name = face.ToString();
                // Fallbacks are made first so each face can point at one that already exists. The
                // chain is Latin → symbols → Chinese → game font, for regular and for bold.
                var chinese = Make(Get(files.Chinese), material, game, name + ".Chinese", padding);
                var chineseBold = Make(Get(files.ChineseBold), material, game, name + ".ChineseBold", padding);
                var symbols = Make(Get("ForgeUISymbols-Medium.ttf"), material, chinese, name + ".Symbols", padding);
                var symbolsBold = Make(Get("ForgeUISymbols-SemiBold.ttf"), material, chineseBold, name + ".SymbolsBold", padding);
                made = new Set
                {
                    Regular = Make(Get(files.Latin), material, symbols, name + ".Latin", padding),
                    Bold = Make(Get(files.LatinBold), material, symbolsBold, name + ".LatinBold", padding),
                };
            }
        }
        catch (Exception ex)
        {
            // The failure is cached as null under the key, so later calls fall back to the game's
            // font without retrying.
            made = null;
            Plugin.Error("ui-kit-fonts-could-not-be-made",
                $"Kit face {face} could not be made; the game's font is used for it: {ex}");
        }

        ByGameFont[key] = (game, material, made);
        return made;
    }

    private static bool Load()
    {
        // Runs once. A missing bundle is remembered.
        if (_loaded)
            return _missing == false;

        _loaded = true;
        var path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".", "fonts", "ForgeUI-fonts.bundle");
        if (File.Exists(path) == false)
        {
            _missing = true;
            Plugin.Error("ui-no-text-that-asks-kits-font", $"No {path}; text that asks for the kit's font uses the game's font.");
            return false;
        }

        // A bundle that cannot be opened throws to For. Later calls then return true with no
        // files, and Get throws there.
        var bundle = ForgeCore.Assets.Load("EvtaNix.ForgeCore", path)
            ?? throw new InvalidOperationException("the font bundle cannot be opened");

        foreach (var file in Bundled)
        {
            var font = ForgeCore.Assets.Get<Font>("EvtaNix.ForgeCore", bundle, "Assets/Fonts/" + file);
            // Files absent from the bundle are skipped. Get reports them when they are asked for.
            if (font != null)
            {
                // HideAndDontSave keeps the font from being unloaded as an unused asset.
                font.hideFlags = HideFlags.HideAndDontSave;
                Files[file] = font;
            }
        }

        return true;
    }

    private static Font Get(string file)
    {
        if (Files.TryGetValue(file, out var font) == false)
            throw new InvalidOperationException("the font bundle has no " + file);

        return font;
    }

    // A dynamic font asset of the face, drawn with a copy of the game's
    // material and falling back to the given asset.
    private static TMP_FontAsset Make(Font font, Material material, TMP_FontAsset fallback, string name, int padding)
    {
        // Dynamic population with multi-atlas support, so glyphs are added as text needs them.
        var asset = TMP_FontAsset.CreateFontAsset(font, Sampling, padding, GlyphRenderMode.SDFAA, Atlas, Atlas,
                AtlasPopulationMode.Dynamic, true)
            ?? throw new InvalidOperationException("TextMesh Pro could not make a font asset of " + font.name);

        // A non-default padding is added to the name, for example "ForgeUI.Tech.Latin.10".
        asset.name = "ForgeUI." + name + (padding == Padding ? "" : "." + padding);
        asset.hideFlags = HideFlags.HideAndDontSave;

        var atlas = asset.atlasTexture;
        // A copy of the game's material keeps its shader settings but points at this asset's
        // atlas.
        var own = new Material(material)
        {
            name = "ForgeUI." + name + ".Material",
            hideFlags = HideFlags.HideAndDontSave,
        };
        own.SetTexture("_MainTex", atlas);
        own.SetFloat("_TextureWidth", atlas.width);
        own.SetFloat("_TextureHeight", atlas.height);
        // Padding + 1, which is 6 for the default padding of 5.
        own.SetFloat("_GradientScale", padding + 1);

        // The asset's own default material is destroyed once it has been replaced.
        var previous = asset.material;
        asset.material = own;
        if (previous != null && previous.WasCollected == false)
            UnityEngine.Object.Destroy(previous);

        // The fallback table is a native list, so it needs an Il2Cpp list.
        var fallbacks = new Il2CppSystem.Collections.Generic.List<TMP_FontAsset>();
        fallbacks.Add(fallback);
        asset.fallbackFontAssetTable = fallbacks;
        return asset;
    }
}

internal static class UIKitIcons
{
    internal static readonly IconBook<Sprite> Book = new(UIKit.LoadIcon, UIKit.GameSprite,
        message => Plugin.Error("ui-icon-book-problem", message));
}

/// <summary>
/// One mod's view of a kit book, keys already namespaced.
/// </summary>
public sealed class IconPack
{
    private readonly UIKitMod _owner;

    internal IconPack(UIKitMod owner, string name)
    {
        _owner = owner;
        Name = name;
    }

    public string Name { get; }

    /// <summary>
    /// Brings one png into the pack as <paramref name="name"/>.
    /// </summary>
    /// <exception cref="ArgumentException">The file path is blank.</exception>
    /// <returns>False when the icon could not be registered.</returns>
    public bool Register(string name, string pngPath)
    {
        if (string.IsNullOrEmpty(pngPath))
            throw new ArgumentException("An icon needs a file path.", nameof(pngPath));

        return UIKitIcons.Book.Register(_owner.Id, Name, name, pngPath);
    }

    /// <summary>
    /// Brings the pngs of a folder into the pack, choosing between the cuts of
    /// each icon by the screen height. Icons that could not be registered are
    /// reported together; a missing folder registers nothing.
    /// </summary>
    /// <exception cref="ArgumentException">The folder path is blank.</exception>
    public void RegisterFolder(string folder, params string[] names)
    {
        if (string.IsNullOrEmpty(folder))
            throw new ArgumentException("An icon folder needs a path.", nameof(folder));

        var files = new List<string>();
        if (Directory.Exists(folder))
            foreach (var path in Directory.GetFiles(folder, "*.png"))
                files.Add(Path.GetFileName(path));
        // Chooses between the cuts of each icon by the current screen height.
        var useDouble = IconFolder.UseDouble(ForgeCore.Frame.ScreenHeight);
        var missing = new List<string>();
        foreach (var name in IconFolder.Names(files, names ?? Array.Empty<string>()))
        {
            var file = IconFolder.Pick(files, name, useDouble);
            // A name counts as missing when no file matches it or when registration fails. All
            // missing names are reported in one error.
            if (file == null || Register(name, Path.Combine(folder, file)) == false)
                missing.Add(name);
        }
        if (missing.Count > 0)
            Plugin.Error("ui-icon-folder-pack-not-registered",
                $"Icon folder {folder} (pack {Name}): not registered {string.Join(", ", missing)}.");
    }

    /// <summary>
    /// The icon by its name in this pack.
    /// </summary>
    public Sprite Icon(string name) => UIKit.Icon(IconNames.Join(Name, name ?? ""));
}

/// <summary>
/// Key and binding names for display.
/// </summary>
public static class UIKitKeys
{
    /// <summary>
    /// One key's name. A mouse button is named the way the game names it;
    /// the rest by Unity's naming made readable.
    /// </summary>
    public static string Name(KeyCode key)
    {
        // Mouse0 to Mouse6 are passed on as button indexes 0 to 6. A blank game name falls back to
        // Unity's name.
        if (key is >= KeyCode.Mouse0 and <= KeyCode.Mouse6)
        {
            var mouse = CellSettingGlobals.GetMouseButtonName(key - KeyCode.Mouse0);
            if (string.IsNullOrWhiteSpace(mouse) == false)
                return mouse;
        }

        return KeyNames.Readable(key.ToString());
    }

    /// <summary>
    /// The name of what the game has the action bound to, or the fallback
    /// when it has nothing.
    /// </summary>
    public static string Binding(InputAction action, string fallback = "")
    {
        var binding = InputMapper.GetBindingName(action);
        return string.IsNullOrWhiteSpace(binding) ? fallback : binding;
    }

    /// <summary>
    /// Whether the game's own key for the action was pressed this frame.
    /// </summary>
    public static bool GameKeyDown(InputAction action, bool negative = false)
    {
        var key = GameKeys.Of(action, negative);
        // An action with no key is never reported as pressed.
        return key != KeyCode.None && UnityEngine.Input.GetKeyDown(key);
    }
}

/// <summary>
/// Weapons hidden from the local player's inventory list, by item id.
/// </summary>
internal static class WeaponListHidden
{
    private static readonly HashSet<uint> Ids = [];

    /// <summary>
    /// Hides a weapon, turning on the patches that do the hiding.
    /// </summary>
    internal static void Add(uint id)
    {
        // The patches are turned on before the first id is added. Adding the same id again changes
        // nothing.
        PatchGroups.Ensure(PatchGroup.ListCalls);
        Ids.Add(id);
    }

    // Only the local player's inventory list, and only while something is hidden.
    private static bool Own(PUI_Inventory inventory)
    {
        // With nothing hidden, every query is false.
        if (Ids.Count == 0)
            return false;

        var local = GuiManager.PlayerLayer?.Inventory;
        // Compared by native pointer, not by wrapper.
        return local != null && local.Pointer == inventory.Pointer;
    }

    private static bool Hidden(BackpackItem? item)
        => item != null && Ids.Contains(item.ItemID);

    private static bool HiddenIn(InventorySlot slot)
    {
        // The local backpack's item in the slot.
        if (ForgeCore.Players.Local != null
            && PlayerBackpackManager.LocalBackpack is { } backpack
            && backpack.TryGetBackpackItem(slot, out var item))
            return Hidden(item);

        return false;
    }

    /// <summary>
    /// True when any slot in display order holds a hidden weapon.
    /// </summary>
    internal static bool HoldsAll(PUI_Inventory inventory) => Own(inventory) && Holding(inventory);

    internal static bool Holds(PUI_Inventory inventory, BackpackItem? item) => Own(inventory) && Hidden(item);

    internal static bool HoldsSlot(PUI_Inventory inventory, InventorySlot slot) => Own(inventory) && HiddenIn(slot);

    private static bool Holding(PUI_Inventory inventory)
    {
        var order = inventory.m_slotGUIOrder;

        // Null until the list's layout is built.
        if (order == null)
            return false;

        for (var i = 0; i < order.Length; i++)
            if (HiddenIn(order[i]))
                return true;

        return false;
    }
}

/// <summary>
/// The clip and eye position world labels are drawn with, read once a frame.
/// </summary>
internal static partial class WorldView
{
    private const float CameraRecheck = 0.5f;

    private static Camera? _camera;
    private static Transform? _transform;
    private static float _nextCamera;
    private static bool _ready;
    private static bool _failed;
    private static ClipTransform _clip;
    private static Vector3 _eye;
    private static int _frame = -1;

    internal static bool Read(out ClipTransform clip, out Vector3 eye)
    {
        int frame = ForgeCore.Frame.Count;
        // Refreshed at most once a frame. The first call always refreshes because _frame starts at
        // -1.
        if (frame != _frame) { _frame = frame; _ready = Refresh(); }
        clip = _clip;
        eye = _eye;
        return _ready;
    }
}
