using System;
using System.Collections.Generic;
using CellMenu;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The mods' buttons on the game's main-menu bar, copies of the bar's own item, set after the game's items. A
/// press opens the button's screen on the settings page (MenuScreens), or closes it when it is open. Pop-up pages
/// (MenuBarPage) are made here too.
/// </summary>
internal static class MenuBar
{
    /// <summary>Between the game's last item and the first of the mods', and between the mods' items.</summary>
    private const float Gap = 20f;

    private static readonly Registry<MenuBarButton> Registered = new();
    private static readonly Dictionary<string, (CM_MenuBarItem Item, RouteKey Route)> Items = new(StringComparer.Ordinal);
    private static CM_MenuBar? _bar;
    private static float _nextLook;
    private static bool _titlesStale = true;

    internal static MenuBarButton Add(MenuBarButton button)
    {
        var clash = Registered.Add(button.Id, button);
        if (clash != null)
        {
            Plugin.Error("ui-menu-bar-button-not-added", "Menu bar button not added: " + clash + ".");
            return null;
        }
        PatchGroups.Ensure(PatchGroup.MenuScreen);
        return button;
    }

    internal static void Remove(MenuBarButton button)
    {
        if (!Registered.Remove(button.Id, button)) return;
        if (MenuScreens.IsOpen(button)) MenuScreens.Close();
        if (Items.Remove(button.Id, out var made)) Drop(made.Item, made.Route);
    }

    /// <summary>
    /// The menu bar shown now: the one found before while it is still up, else one that is up, looked for at most
    /// twice a second. Null when none is.
    /// </summary>
    internal static CM_MenuBar? ActiveBar()
    {
        if (_bar != null && !_bar.WasCollected && _bar.gameObject.activeInHierarchy) return _bar;
        if (ForgeCore.Frame.UnscaledTime < _nextLook) return null;
        _nextLook = ForgeCore.Frame.UnscaledTime + 0.5f;
        _bar = null;
        foreach (var bar in UnityEngine.Object.FindObjectsOfType<CM_MenuBar>())
            if (bar != null && bar.gameObject.activeInHierarchy) { _bar = bar; break; }
        return _bar;
    }

    /// <summary>Outside play, every frame: the buttons kept on the bar shown, and the open screen kept up.</summary>
    internal static void Update()
    {
        MenuScreens.Update();
        if (Registered.Ordered.Count == 0 && Items.Count == 0) return;
        try
        {
            Sync(ActiveBar());
        }
        catch (Exception e)
        {
            Plugin.Error("ui-menu-bar-buttons-failed-update", "Menu bar buttons failed to update: " + e);
        }
    }

    /// <summary>On the edge into play: the buttons are hidden and a screen is closed.</summary>
    internal static void Hidden()
    {
        MenuScreens.Close();
        foreach (var (item, _) in Items.Values)
            if (item != null && !item.WasCollected) item.gameObject.SetActive(false);
    }

    /// <summary>A screen opened or closed: the buttons show which one is open.</summary>
    internal static void ScreenChanged() => _titlesStale = true;

    /// <summary>The language changed: the titles and the open screen are written again.</summary>
    internal static void LanguageChanged()
    {
        _titlesStale = true;
        MenuScreens.Rebuild();
    }

    /// <summary>A page's own close was pressed: its owner is told.</summary>
    internal static void Notify(string id, Action clicked)
    {
        try { clicked?.Invoke(); }
        catch (Exception e) { Plugin.Error("ui-menu-bar-page-close-failed", $"Menu bar page '{id}' close handler failed: {e}"); }
    }

    private static void Sync(CM_MenuBar? bar)
    {
        // Copies left on a bar that went away go with it.
        foreach (var id in new List<string>(Items.Keys))
        {
            var (item, route) = Items[id];
            if (item == null || item.WasCollected || bar == null || item.transform.parent != bar.m_root)
            {
                Drop(item, route);
                Items.Remove(id);
            }
        }
        if (bar == null || bar.m_menuBarItemPrefab == null) return;

        float x = RightOfGame(bar) + Gap;
        foreach (var button in Registered.Ordered)
        {
            if (!Items.TryGetValue(button.Id, out var made))
            {
                made = Make(bar, button);
                Items[button.Id] = made;
                _titlesStale = true;
            }
            var item = made.Item;
            if (!item.gameObject.activeSelf) item.gameObject.SetActive(true);
            if (_titlesStale)
            {
                var title = (button.Title ?? UIText.Empty).In(button.Mod.Texts);
                item.SetText(MenuScreens.IsOpen(button) ? MenuText.Tint(title, MenuTone.Mark) : title);
                item.CorrectSizeToText(0, 560);
            }
            float width = item.GetSize().x;
            var at = new Vector3(x, item.transform.localPosition.y, item.transform.localPosition.z);
            if (item.transform.localPosition != at) item.transform.localPosition = at;
            x += width + Gap;
        }
        _titlesStale = false;
    }

    /// <summary>Where the game's own items on the bar end, on the right.</summary>
    private static float RightOfGame(CM_MenuBar bar)
    {
        float right = 0f;
        foreach (var item in bar.m_root.GetComponentsInChildren<CM_MenuBarItem>(false))
        {
            if (item.gameObject.name.StartsWith("ForgeUI.", StringComparison.Ordinal)) continue;
            right = Math.Max(right, item.transform.localPosition.x + item.GetSize().x);
        }
        return right;
    }

    private static (CM_MenuBarItem, RouteKey) Make(CM_MenuBar bar, MenuBarButton button)
    {
        var copy = UnityEngine.Object.Instantiate(bar.m_menuBarItemPrefab, bar.m_root)!;
        copy.name = "ForgeUI.MenuBarButton." + button.Id;
        NativeUi.StripLocalization(copy);
        var item = copy.GetComponent<CM_MenuBarItem>()
            ?? throw new InvalidOperationException("the menu bar item prefab has no CM_MenuBarItem");
        item.Setup(bar.m_root, eCM_MenuPage.NotRelevant);
        var route = Input.Route(item, () =>
        {
            if (MenuScreens.IsOpen(button)) MenuScreens.Close();
            else if (!MenuScreens.Open(button))
                Plugin.Error("ui-menu-screen-not-opened", "Menu screen '" + button.Id + "' could not be opened.");
        });
        return (item, route);
    }

    private static void Drop(CM_MenuBarItem item, RouteKey route)
    {
        Input.Unroute(route);
        if (item != null && !item.WasCollected)
        {
            item.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(item.gameObject);
        }
    }

    /// <summary>
    /// A pop-up window on the bar, a copy of its quit pop-up: titled, its page root where text starts (top left
    /// of the room inside) and the room's size. It starts hidden; MenuBarPage.Show shows it.
    /// </summary>
    internal static CM_ScrollWindow CreateWindow(CM_MenuBar bar, string title, Vector2 size, out Transform panel, out Vector2 body)
    {
        var template = bar.m_popupQuit ?? throw new InvalidOperationException("the menu bar has no pop-up window to copy");
        var copy = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent)!;
        copy.name = "ForgeUI.MenuBarWindow";
        NativeUi.StripLocalization(copy);
        var window = copy.GetComponent<CM_ScrollWindow>()
            ?? throw new InvalidOperationException("the pop-up window copy has no CM_ScrollWindow");
        window.SetSize(size);
        window.SetHeader(title);
        window.SetVisible(false);
        const float inset = 30f;
        var root = new GameObject("ForgeUI.PageRoot") { layer = copy.layer };
        root.transform.SetParent(copy.transform, false);
        root.transform.localPosition = new Vector3(-size.x / 2f + inset, size.y / 2f - inset * 2f, 0f);
        panel = root.transform;
        body = new Vector2(size.x - inset * 2f, size.y - inset * 3f);
        return window;
    }
}
