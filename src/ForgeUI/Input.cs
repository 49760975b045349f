using CellMenu;
using HarmonyLib;
using UnityEngine;

namespace ForgeUI;

// One static set of patches serves every routed menu item.
internal static class Input
{
    // The press intercept invokes the route and returns false, so the
    // game's own handler does not run for routed items. Unrouted items
    // always take the game path.
    [PatchGroup(PatchGroup.Clicks)]
    [HarmonyPatch(typeof(CM_Item), nameof(CM_Item.OnBtnPress))]
    private static class ItemPress
    {
        [HarmonyPrefix]
        private static bool Prefix(CM_Item __instance) => Input.Press(__instance);
    }

    [PatchGroup(PatchGroup.Clicks)]
    [HarmonyPatch(typeof(CM_LobbyScrollItem), nameof(CM_LobbyScrollItem.OnBtnPress))]
    private static class ScrollItemPress
    {
        [HarmonyPrefix]
        private static bool Prefix(CM_LobbyScrollItem __instance) => Input.Press(__instance);
    }

    [PatchGroup(PatchGroup.Clicks)]
    [HarmonyPatch(typeof(CM_InventorySlotItem), nameof(CM_InventorySlotItem.OnBtnPress))]
    private static class SlotItemPress
    {
        [HarmonyPrefix]
        private static bool Prefix(CM_InventorySlotItem __instance) => Input.Press(__instance);
    }

    [PatchGroup(PatchGroup.Clicks)]
    [HarmonyPatch(typeof(CM_LobbyScrollItem), nameof(CM_LobbyScrollItem.OnHoverIn))]
    private static class ScrollItemHoverIn
    {
        /// <summary>
        /// As a postfix, the game's own hover handling always runs first.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(CM_LobbyScrollItem __instance) => Input.Hover(__instance, true);
    }

    [PatchGroup(PatchGroup.Clicks)]
    [HarmonyPatch(typeof(CM_LobbyScrollItem), nameof(CM_LobbyScrollItem.OnHoverOut))]
    private static class ScrollItemHoverOut
    {
        [HarmonyPostfix]
        private static void Postfix(CM_LobbyScrollItem __instance) => Input.Hover(__instance, false);
    }

    /// <summary>
    /// Keyed by the item's native pointer; Handle is the entry's index in Keys.
    /// </summary>
    private static readonly Dictionary<nint, (CM_Item Item, Action OnClick, Action<bool>? OnHover, int Handle, int Serial)> Routes = [];
    // Iteration order over Routes is unspecified and shifts on removal.
    // A parallel dense list gives the sweep a stable walk to resume from.
    private static readonly List<nint> Keys = [];
    private static int _sweep;
    private static int _serial;
    /// <summary>
    /// Caps how many routes one prune call checks.
    /// </summary>
    private const int SweepBudget = 8;

    // Menus build and tear down often; routes are released by their owners
    // or pruned once their item is gone, so no delegate is held forever.
    internal static RouteKey Route(CM_Item item, Action onClick, Action<bool>? onHover = null)
    {
        // The click patches are applied on first use.
        PatchGroups.Ensure(PatchGroup.Clicks);
        var pointer = item.Pointer;

        // An item routed again keeps its slot in Keys.
        int handle = Routes.TryGetValue(pointer, out var old) ? old.Handle : Keys.Count;
        if (handle == Keys.Count) Keys.Add(pointer);

        // The key carries the entry's serial, so a stale release cannot
        // remove a route registered after it.
        int serial = ++_serial;
        // Overwriting keeps the handle, and the older key's serial no longer matches.
        Routes[pointer] = (item, onClick, onHover, handle, serial);
        return new RouteKey(pointer, serial);
    }

    internal static void Unroute(RouteKey route)
    {
        // Serials start at 1, so a default RouteKey releases nothing.
        if (route.Serial == 0 || !Routes.TryGetValue(route.Item, out var current)) return;

        // The address now holds a route registered since this one; removing
        // the entry would kill a click its current owner never released.
        if (current.Serial != route.Serial)
        {
            Plugin.Error("ui-menu-route-released-late", "A menu item's route was released after its item was gone; the route now on that address (" + Input.Name(current.Item) + ") was kept.");
            return;
        }

        Remove(route.Item);
    }

    private static void Remove(nint key)
    {
        // Swap-remove: the last key fills the freed slot and gets that Handle. With Keys [A, B,
        // C], removing A leaves [C, B] and C gets handle 0. Keys is non-empty here because every
        // route has one entry in it.
        if (!Routes.Remove(key, out var removed)) return;

        nint last = Keys[^1];
        Keys.RemoveAt(Keys.Count - 1);
        // Nothing moves when the removed entry was last.
        if (removed.Handle < Keys.Count)
        {
            Keys[removed.Handle] = last;
            var moved = Routes[last];
            Routes[last] = (moved.Item, moved.OnClick, moved.OnHover, removed.Handle, moved.Serial);
        }
    }

    // Checks a few routes per call and drops those whose item is gone.
    internal static void PruneDestroyed()
    {
        int limit = Math.Min(SweepBudget, Keys.Count);
        // A removal moves an unchecked key into _sweep, so the cursor only advances past live
        // items. The count check stops once the list empties.
        for (int i = 0; i < limit && Keys.Count > 0; i++)
        {
            // The cursor wraps, so repeated calls cycle through all routes.
            if (_sweep >= Keys.Count) _sweep = 0;
            nint key = Keys[_sweep];
            var item = Routes[key].Item;
            if (item == null || item.WasCollected) Remove(key);
            else _sweep++;
        }
    }

    // Names the item for the log, or "gone" once it was destroyed.
    private static string Name(CM_Item? item) => item != null && !item.WasCollected ? item.gameObject.name : "gone";

    // A routed item's press invokes its delegate and stops the game's
    // handler; every consumer's exceptions end here.
    private static bool Press(CM_Item instance)
    {
        if (!Routes.TryGetValue(instance.Pointer, out var route))
        {
            // One of this framework's own items reached the game's own handler:
            // the log has to say why nothing happened.
            string own = instance.gameObject.name;
            if (own.StartsWith("ForgeUI.", System.StringComparison.Ordinal))
                Plugin.Error("ui-menu-press-has-no-route", "A press on " + own + " has no route; the game's own handler gets it.");
            return true;
        }

        // A throwing click still returns false, so the game's handler never runs for a routed
        // item.
        try { route.OnClick(); }
        catch (Exception exception) { Plugin.Error("ui-menu-click-failed", $"Menu click failed: {exception}"); }
        return false;
    }

    // Forwards hovering in and out to a route's hover delegate, if it has one.
    private static void Hover(CM_Item instance, bool inside)
    {
        if (!Routes.TryGetValue(instance.Pointer, out var route) || route.OnHover is null) return;
        try { route.OnHover(inside); }
        catch (Exception exception) { Plugin.Error("ui-menu-hover-failed", $"Menu hover failed: {exception}"); }
    }
}

// The item and the serial ride together on purpose: a release only
// removes the route it was given.
internal readonly record struct RouteKey(nint Item, int Serial);
