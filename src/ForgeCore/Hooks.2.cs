using BepInEx.Unity.IL2CPP;
using CellMenu;
using HarmonyLib;
using SNetwork;
using System;
using System.Linq;

namespace ForgeCore;

/// <summary>
/// <c>SNet_SyncManager.OnFoundMaster</c> — publishes to subscribers before the game body runs,
/// after it returns, and when it throws.
/// </summary>
[HarmonyPatch(typeof(SNet_SyncManager), nameof(SNet_SyncManager.OnFoundMaster))]
internal static class MasterFoundHook
{
    /// <summary>
    /// First priority so subscribers run ahead of other prefixes, as in the migration hook.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(SNet_SyncManager __instance)
        => GameHooks.MasterFound.RunBefore(__instance);

    /// <summary>
    /// Last priority so subscribers observe the settled outcome, including whether the body was
    /// skipped.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(SNet_SyncManager __instance, bool __runOriginal)
        => GameHooks.MasterFound.RunAfter(__instance, __runOriginal);

    // See MasterMigrationFoundHook.Faulted — same reasoning.
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, SNet_SyncManager __instance)
    {
        if (__exception != null)
            GameHooks.MasterFound.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>
/// <c>CM_ExpeditionWindow.SetVisible(bool, bool)</c> — publishes the window and both flags
/// before the game body runs, after it returns, and when it throws.
/// </summary>
[HarmonyPatch(typeof(CM_ExpeditionWindow), nameof(CM_ExpeditionWindow.SetVisible))]
internal static class ExpeditionWindowVisibleHook
{
    /// <summary>
    /// The window and both flags travel as one tuple, so before, after and fault subscribers all
    /// get the same shape.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(CM_ExpeditionWindow __instance, bool visible, bool inMenuBar)
        => GameHooks.ExpeditionWindowVisible.RunBefore((__instance, visible, inMenuBar));

    /// <summary>
    /// Arguments are read again here; a prefix that changed them by value does not change what the
    /// postfix sees.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(CM_ExpeditionWindow __instance, bool visible, bool inMenuBar, bool __runOriginal)
        => GameHooks.ExpeditionWindowVisible.RunAfter((__instance, visible, inMenuBar), __runOriginal);

    // See MasterMigrationFoundHook.Faulted. Still observer, not filter.
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, CM_ExpeditionWindow __instance, bool visible, bool inMenuBar)
    {
        if (__exception != null)
            GameHooks.ExpeditionWindowVisible.RunFaulted((__instance, visible, inMenuBar), __exception);
        return __exception;
    }
}

/// <summary>
/// Lets handlers release an equipped slot the game reports as blocked. The first handler that
/// returns true releases it; a throwing handler is logged once and skipped.
/// </summary>
public sealed class WieldedSlotGate
{
    /// <summary>
    /// Used only to name the owner in error logs and when installing patches.
    /// </summary>
    private readonly string _module;
    private readonly Type _patches;
    /// <summary>
    /// Replaced on each registration, never mutated in place, so a loop over the old array is
    /// unaffected by a Release made during it.
    /// </summary>
    private Func<PlayerInventoryBase, bool>[] _releases = Array.Empty<Func<PlayerInventoryBase, bool>>();

    internal WieldedSlotGate(string module, Type patches)
    {
        _module = module;
        _patches = patches;
    }

    public void Release(Func<PlayerInventoryBase, bool> release)
    {
        // Patches are installed on the first subscription, so a gate with no handlers costs
        // nothing at runtime.
        Patches.Ensure(_module, _patches);
        _releases = _releases.Append(release).ToArray();
    }

    internal bool Released(PlayerInventoryBase inventory)
    {
        foreach (var release in _releases)
        {
            try
            {
                // Order of registration decides priority; later handlers are not asked once one
                // returns true.
                if (release(inventory))
                    return true;
            }
            catch (Exception throwable)
            {
                // Logged once per key, so a handler failing on every getter call does not flood
                // the log; the loop goes on to the next handler.
                Plugin.Logger.ErrorOnce("core-wielded-slot-blocked-hook-handler-failed",
                    $"A {_module} handler failed: {throwable}");
            }
        }
        return false;
    }
}

/// <summary>
/// Postfix on the <c>PlayerInventoryBase.WieldedSlotBlocked</c> getter. Acts only when the game
/// already answered "blocked", and clears that answer when a subscriber releases the slot.
/// </summary>
[HarmonyPatch(typeof(PlayerInventoryBase), nameof(PlayerInventoryBase.WieldedSlotBlocked), MethodType.Getter)]
internal static class WieldedSlotBlockedHook
{
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(PlayerInventoryBase __instance, ref bool __result)
    {
        // The short circuit means handlers are never asked when the slot is not blocked, and they
        // can only unblock, never block.
        if (__result && GameHooks.WieldedSlotBlocked.Released(__instance))
            __result = false;
    }
}
