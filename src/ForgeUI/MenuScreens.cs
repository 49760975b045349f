using CellMenu;
using ForgeCore;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

/// The menu screen a button has opened, if one has, shown on the game's settings page in place of the page's own content.
internal static class MenuScreens
{
    private static MenuBarButton _button;
    private static MenuScreen _open;
    private static CM_PageSettings _page;
    /// <summary>
    /// True only while Open changes the page itself, so the ChangePage prefix skips closing during
    /// that switch.
    /// </summary>
    private static bool _switching;
    /// <summary>
    /// Children of the settings page's content holder that Hide turned off; Restore turns them back
    /// on and empties the list.
    /// </summary>
    private static readonly List<GameObject> PutAway = new();

    // A notice on the screen's open window.
    private static string _toast = "";
    private static float _toastUntil = -1f;
    private static NoticeTone _toastTone;
    private static string _toastAction;
    private static Action _toastDo;

    private static string _asking;
    private static MenuScreenWindow _askingIn;
    private static float _askUntil;
    private const float AskSeconds = 5f;

    private static MenuScreen _coveredFor;
    private static int _coveredPopups;
    private static MenuScreen _barFor;
    private static CM_MenuBar _bar;
    private static float _barRetryAt;

    internal static bool IsOpen(MenuBarButton button) => _open != null && ReferenceEquals(_button, button);

    internal static MenuScreen Current => _open;

    /// Raise a notice on the screen's open window, instead of one left floating on its own.
    internal static void Toast(string text, NoticeTone tone, float seconds, string action, Action onAction)
    {
        _toast = text ?? "";
        _toastTone = tone;
        // A notice always lasts at least half a second: seconds of 0 or less still give 0.5.
        _toastUntil = Frame.UnscaledTime + Math.Max(0.5f, seconds);
        _toastAction = action;
        _toastDo = onAction;
        // With no screen open, the notice is only stored, and ShowToast can put it on a screen
        // later while its time lasts.
        _open?.Retoast();
    }

    /// Whether there is a notice raised on the screen's open window that is still within its time to show.
    internal static bool ToastShowing => _toast.Length > 0 && Frame.UnscaledTime < _toastUntil;

    /// Put a raised notice on a screen, if it is still within its time.
    internal static void ShowToast(MenuScreen screen)
    {
        if (ToastShowing)
        {
            screen.ShowToast(_toast, _toastTone, _toastAction, _toastDo);
        }
    }

    /// Withdraw a raised notice before its time is up.
    internal static void CloseToast()
    {
        ClearToast();
        _open?.Retoast();
    }

    private static void ClearToast()
    {
        _toast = "";
        // -1 means no timed notice, so Update's expiry check leaves it alone.
        _toastUntil = -1f;
        _toastAction = null;
        _toastDo = null;
    }

    /// Whether id is the one being asked for; if so, window is taken as the one it is asked in.
    internal static bool Asking(string id, MenuScreenWindow window)
    {
        if (_asking != id)
        {
            return false;
        }

        // The window is taken from whichever one last matched, so a window built again by a
        // rebuild takes over the question.
        _askingIn = window;
        return true;
    }

    internal static void Ask(string id, MenuScreenWindow window)
    {
        _asking = id;
        _askingIn = window;
        // The question lapses on its own after AskSeconds; Update checks this each frame.
        _askUntil = Frame.UnscaledTime + AskSeconds;
        Redraw(window);
    }

    internal static bool StopAsking(out MenuScreenWindow window)
    {
        // The window handed back may be null, which Redraw treats as a whole rebuild.
        bool anything = _asking != null;
        window = _askingIn;
        _asking = null;
        _askingIn = null;
        return anything;
    }

    /// Refresh what a screen has just changed: its own rows when it keeps them, otherwise the screen whole.
    internal static void Redraw(MenuScreenWindow window)
    {
        if (window == null)
        {
            Rebuild();
            return;
        }

        // A window that is not shown has nothing to refresh.
        if (!window.Shown)
        {
            return;
        }

        if (window.Refillable)
        {
            window.Refresh();
            return;
        }

        Rebuild();
    }

    /// A content object has just been given to a screen while it is put away: keep it put away too.
    internal static void Adopted(GameObject go)
    {
        // A non-empty Yielded means a popup holds the screen. An object already off is not added,
        // so the popup letting go does not turn it on.
        if (Yielded.Count == 0 || !go.activeSelf)
        {
            return;
        }

        go.SetActive(false);
        Yielded.Add(go);
    }

    internal static void Forget(GameObject go) => Yielded.Remove(go);

    /// Show a button's screen on the settings page. False means the screen could not be shown, so a click that reached
    /// here is to be undone by its owner.
    internal static bool Open(MenuBarButton button)
    {
        MainMenuGuiLayer layer = GuiManager.MainMenuLayer;
        if (layer is null || button.BuildScreen == null)
        {
            return false;
        }

        CM_PageSettings page = layer.GetPage(eCM_MenuPage.CMP_SETTINGS)?.TryCast<CM_PageSettings>();
        if (page is null)
        {
            return false;
        }

        // The previous screen is taken down and the page's content given back before a new screen
        // hides it again.
        Close();

        if (layer.m_currentPageEnum != eCM_MenuPage.CMP_SETTINGS)
        {
            // The flag is reset in finally, so a throwing page change cannot leave later page
            // changes unable to close the screen.
            _switching = true;
            try
            {
                layer.ChangePage(eCM_MenuPage.CMP_SETTINGS, false);
            }
            finally
            {
                _switching = false;
            }
        }

        _button = button;
        _page = page;
        Build();
        // Build leaves _open null when it fails, which makes this false.
        return _open != null;
    }

    /// Tear down and build again what a screen holds, keeping the scroll position of windows that are still there.
    internal static void Rebuild()
    {
        if (_button == null || _page == null)
        {
            return;
        }

        // Scroll is matched by position and header. A window is scrolled back only if the window
        // at the same index has the same header.
        List<(string Header, float Scrolled)> was = new();
        if (_open != null)
        {
            foreach (MenuScreenWindow window in _open.Windows)
            {
                was.Add((window.Header, window.Scrolled));
            }
        }

        Discard();
        Build();

        if (_open == null)
        {
            return;
        }

        IReadOnlyList<MenuScreenWindow> kept = _open.Windows;
        for (int i = 0; i < kept.Count && i < was.Count; i++)
        {
            if (kept[i].Header == was[i].Header)
            {
                kept[i].ScrollTo(was[i].Scrolled);
            }
        }
    }

    private static void Build()
    {
        MenuScreen screen;
        try
        {
            // This throws when the page has not built its sections yet, before any of the screen
            // exists.
            screen = Templates(_page, _button.Mod.Texts);
        }
        catch (Exception e)
        {
            // Nothing of it is left: a half-filled screen would be seen in a menu.
            Plugin.Error("ui-menu-screen-cannot-be-shown",
                "Menu screen '" + _button.Id + "' cannot be shown: " + e);
            Restore();
            _button = null;

            return;
        }

        try
        {
            _button.BuildScreen(screen);
            screen.Finish();
        }
        catch (Exception e)
        {
            // What it had built so far is taken down again.
            Plugin.Error("ui-menu-screen-could-not-be-built",
                "Menu screen '" + _button.Id + "' could not be built: " + e);
            Teardown(screen);
            Restore();
            _button = null;

            return;
        }

        _open = screen;
        // Hide has to come after _open is set, because it does nothing without it and skips the
        // screen's own objects.
        Hide();
        MenuBar.ScreenChanged();
    }

    private static MenuScreen Templates(CM_PageSettings page, UITexts texts)
    {
        RectTransform holder = page.m_movingContentHolder ?? throw new InvalidOperationException("the settings page has no content holder");
        GameObject frame = null;
        GameObject redButton = null;
        for (int i = 0; i < holder.childCount; i++)
        {
            GameObject o = holder.GetChild(i).gameObject;
            // Objects this mod placed in the holder are never used as templates.
            if (o.name.StartsWith("ForgeUI.", StringComparison.Ordinal))
            {
                continue;
            }

            if (redButton == null && o.name.StartsWith("CM_RedButtonFramed", StringComparison.Ordinal))
            {
                redButton = o;
            }
            else if (frame == null && o.name.StartsWith("CM_ButtonFramed", StringComparison.Ordinal))
            {
                frame = o;
            }
        }

        var all = page.m_allSettingsWindows;
        CM_ScrollWindow window = all != null && all.Count > 0 ? all[0] : null;
        if (frame == null || window == null)
        {
            throw new InvalidOperationException("the settings page has not built its sections and windows yet");
        }

        // Prefer a row whose input holder has children.
        CM_SettingsItem row = null;
        foreach (CM_SettingsItem item in window.GetComponentsInChildren<CM_SettingsItem>(true))
        {
            // The first row is kept as a fallback. The first row whose input holder has children
            // replaces it and ends the search.
            if (row == null || (item.m_inputAlign != null && item.m_inputAlign.childCount > 0))
            {
                row = item;
                if (item.m_inputAlign != null && item.m_inputAlign.childCount > 0)
                {
                    break;
                }
            }
        }

        if (row == null)
        {
            throw new InvalidOperationException("the settings window has no rows to copy");
        }

        return new MenuScreen(page, holder, texts, frame, redButton, window, row);
    }

    internal static void Update()
    {
        if (_open == null)
        {
            return;
        }

        // Leaving the page without the switch running, or the page having been collected.
        if (_page == null || _page.WasCollected || !_page.gameObject.activeInHierarchy)
        {
            Close();
            return;
        }

        // A notice is shown only as long as it is due to show.
        if (_toastUntil >= 0f && Frame.UnscaledTime >= _toastUntil)
        {
            CloseToast();
        }

        if (_asking != null && Frame.UnscaledTime >= _askUntil && StopAsking(out MenuScreenWindow changed))
        {
            Redraw(changed);
        }

        // A redraw can rebuild the screen, and a failed build leaves nothing open.
        if (_open == null)
        {
            return;
        }

        // Yield runs before Hide, which goes again each frame to put away page content that has
        // been turned back on since.
        Yield(Frame.Focus == eFocusState.PopupPage);
        Hide();

        _open.Hold();

        // Hover tooltips.
        _open.ShowTips();

        Cover(_open);
    }

    /// <summary>
    /// Scratch array shared by Cover and Raise; a popup's index is its bit in the mask.
    /// </summary>
    private static readonly CM_ScrollWindow[] Popups = new CM_ScrollWindow[3];

    /// Put the popups the page's menu bar has open, if any, above the screen's own parts.
    private static void Cover(MenuScreen screen)
    {
        // The bar is looked up again for a new screen, once it is gone, or at most once a second
        // while none is found.
        if (!ReferenceEquals(_barFor, screen) || (_bar is null ? Frame.UnscaledTime >= _barRetryAt : NativeObjects.Gone(_bar)))
        {
            _barFor = screen;
            _bar = screen.Page.GetComponentInChildren<CM_MenuBar>();
            if (_bar == null)
            {
                // This stores a real null, so the `is null` test above sees a missing bar rather
                // than a destroyed one.
                _bar = null;
                _barRetryAt = Frame.UnscaledTime + 1f;
            }
        }

        CM_MenuBar bar = _bar;
        if (bar == null)
        {
            return;
        }

        Popups[0] = bar.m_popupQuit;
        Popups[1] = bar.m_popupExitLobby;
        Popups[2] = bar.m_popupReturnToLobby;
        int up = 0;
        for (int i = 0; i < Popups.Length; i++)
        {
            CM_ScrollWindow w = Popups[i];
            if (w is not null && !w.WasCollected && w.IsVisible)
            {
                up |= 1 << i;
            }
        }

        if (up == 0)
        {
            // Reset so that popups opened again later are raised again.
            _coveredPopups = 0;
            return;
        }

        // The same popups raised for the same screen are left as they are.
        if (ReferenceEquals(_coveredFor, screen) && _coveredPopups == up)
        {
            return;
        }

        _coveredFor = screen;
        _coveredPopups = up;
        Raise(screen, up);
        Array.Clear(Popups, 0, Popups.Length);
    }

    /// The highest sorting layer and order the screen's own renderers reach; each popup named by its bit in up is moved
    /// onto that layer, just above that order.
    private static void Raise(MenuScreen screen, int up)
    {
        int layer = 0;
        // If no renderer is found, most stays at int.MinValue and nothing is moved.
        int order = int.MinValue;
        int most = int.MinValue;
        foreach (GameObject created in screen.Created)
        {
            if (created == null || created.WasCollected)
            {
                continue;
            }

            foreach (Renderer r in created.GetComponentsInChildren<Renderer>(false))
            {
                int id = r.sortingLayerID;
                // Layers are compared by their drawing order, not by ID. Renderers on the same
                // layer raise only the order.
                int mostFar = SortingLayer.GetLayerValueFromID(id);
                if (mostFar > most)
                {
                    most = mostFar;
                    layer = id;
                    order = r.sortingOrder;
                }
                else if (mostFar == most)
                {
                    order = Math.Max(order, r.sortingOrder);
                }
            }
        }

        if (most == int.MinValue)
        {
            return;
        }

        for (int i = 0; i < Popups.Length; i++)
        {
            if ((up & (1 << i)) == 0)
            {
                continue;
            }

            Il2CppArrayBase<Renderer> part = Popups[i].GetComponentsInChildren<Renderer>(true);
            int bottom = int.MaxValue;
            foreach (Renderer r in part)
            {
                bottom = Math.Min(bottom, r.sortingOrder);
            }

            foreach (Renderer r in part)
            {
                r.sortingLayerID = layer;
                // The popup keeps its own stacking and its lowest part lands one above the screen.
                // Screen top 10 with popup orders 2..5 gives offset 9, so 11..14.
                r.sortingOrder = r.sortingOrder + (order + 1 - bottom);
            }
        }
    }

    private static readonly List<GameObject> Yielded = new();

    /// Put a menu screen's own parts away while a popup holds the screen and give them back when it lets go.
    private static void Yield(bool popup)
    {
        if (popup)
        {
            // Parts are put away only once per popup: a non-empty Yielded means it is already
            // done.
            if (Yielded.Count > 0 || _open == null)
            {
                return;
            }

            foreach (GameObject go in _open.Created)
            {
                if (go != null && !go.WasCollected && go.activeSelf)
                {
                    go.SetActive(false);
                    Yielded.Add(go);
                }
            }
        }
        else
        {
            foreach (GameObject go in Yielded)
            {
                if (go != null && !go.WasCollected)
                {
                    go.SetActive(true);
                }
            }

            Yielded.Clear();
        }
    }

    internal static void Close()
    {
        _asking = null;
        _askingIn = null;
        if (_open == null)
        {
            return;
        }

        // A notice raised there goes with the screen.
        ClearToast();
        Discard();
        Restore();
        _button = null;
        _page = null;

        MenuBar.ScreenChanged();
    }

    /// Take down what is on the screen.
    private static void Discard()
    {
        if (_open == null)
        {
            return;
        }

        Teardown(_open);
        _open = null;
    }

    private static void Teardown(MenuScreen screen)
    {
        foreach (RouteKey key in screen.Routes)
        {
            // Routes the screen registered are removed before its objects go, and the list is
            // emptied.
            Input.Unroute(key);
        }

        screen.Routes.Clear();

        foreach (GameObject go in screen.Created)
        {
            if (go != null && !go.WasCollected)
            {
                // Destroy takes effect only at the end of the frame, so turning the object off
                // first hides it now.
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }
        }

        screen.Created.Clear();
        screen.Mine.Clear();
        // Nothing destroyed here is left to be turned back on when a popup lets go.
        Yielded.Clear();
    }

    private static void Hide()
    {
        RectTransform holder = _page?.m_movingContentHolder;
        if (holder == null || _open == null)
        {
            return;
        }

        // The page's background and tooltip stay shown. Objects are compared by native pointer, as
        // Mine holds pointers.
        IntPtr background = _page.m_resolutionHolder != null ? _page.m_resolutionHolder.gameObject.Pointer : IntPtr.Zero;
        IntPtr tooltip = _page.m_tooltip != null ? _page.m_tooltip.gameObject.Pointer : IntPtr.Zero;
        for (int i = 0; i < holder.childCount; i++)
        {
            GameObject child = holder.GetChild(i).gameObject;
            if (!child.activeSelf || child.Pointer == background || child.Pointer == tooltip || _open.Mine.Contains(child.Pointer))
            {
                continue;
            }

            child.SetActive(false);
            PutAway.Add(child);
        }
    }

    /// Turn back on what was put away of the settings page.
    private static void Restore()
    {
        foreach (GameObject child in PutAway)
        {
            if (child != null && !child.WasCollected)
            {
                child.SetActive(true);
            }
        }

        PutAway.Clear();
    }

    /// The main menu is changing page.
    internal static void PageChanging()
    {
        if (_switching)
        {
            return;
        }

        // Closing must not break the page change.
        try
        {
            Close();
        }
        catch (Exception e)
        {
            Plugin.Error("ui-closing-menu-screen-failed", "Closing the menu screen failed: " + e);
        }
    }

    [HarmonyPatch(typeof(MainMenuGuiLayer), nameof(MainMenuGuiLayer.ChangePage))]
    [PatchGroup(PatchGroup.MenuScreen)]
    private static class PageChange
    {
        /// <summary>
        /// A prefix, so the screen is closed before the game switches page.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix() => PageChanging();
    }
}
