/*
 * Patches session joins and leaves on SNet_SessionHub, and the objectives panel's set, remove and
 * level-cleanup calls. Each call is forwarded to its GameHooks entry in three stages: RunBefore
 * from an early prefix, RunAfter from a late postfix, and RunFaulted from a finalizer when the
 * call throws. No state passes between stages. Each stage rebuilds its payload from the call's
 * arguments, so a hook's before, after and fault payloads are equal values rather than one shared
 * object. Hooks with several arguments receive them as a tuple in parameter order.
 */
using HarmonyLib;

namespace ForgeCore;

// A player joining the session. The finalizer reports a fault once and
// passes it on unchanged.
[HarmonyLib.HarmonyPatch(typeof(SNetwork.SNet_SessionHub),
    nameof(SNetwork.SNet_SessionHub.AddPlayerToSession))]
static class SessionPlayerAddedHook
{
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPriority(800)]
    static void Before(SNetwork.SNet_Player __0)
    {
        GameHooks.SessionPlayerAdded.RunBefore(__0);
    }

    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPriority(0)]
    static void After(SNetwork.SNet_Player __0, bool __runOriginal)
    {
        // __runOriginal is false when a higher-priority prefix skipped the game's method, so hooks
        // learn whether AddPlayerToSession itself ran.
        GameHooks.SessionPlayerAdded.RunAfter(__0, __runOriginal);
    }

    [HarmonyLib.HarmonyFinalizer]
    [HarmonyLib.HarmonyPriority(0)]
    static System.Exception Faulted(System.Exception __exception, SNetwork.SNet_Player __0)
    {
        if (__exception != null)
            GameHooks.SessionPlayerAdded.RunFaulted(__0, __exception);
        return __exception;
    }
}

// A player leaving the session. Same contract as AddPlayerToSession above.
[HarmonyLib.HarmonyPatch(typeof(SNetwork.SNet_SessionHub),
    nameof(SNetwork.SNet_SessionHub.RemovePlayerFromSession))]
static class SessionPlayerRemovedHook
{
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPriority(800)]
    static void Before(SNetwork.SNet_Player __0)
    {
        GameHooks.SessionPlayerRemoved.RunBefore(__0);
    }

    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPriority(0)]
    static void After(SNetwork.SNet_Player __0, bool __runOriginal)
    {
        GameHooks.SessionPlayerRemoved.RunAfter(__0, __runOriginal);
    }

    [HarmonyLib.HarmonyFinalizer]
    [HarmonyLib.HarmonyPriority(0)]
    static System.Exception Faulted(System.Exception __exception, SNetwork.SNet_Player __0)
    {
        if (__exception != null)
            GameHooks.SessionPlayerRemoved.RunFaulted(__0, __exception);
        return __exception;
    }
}

// A progression objective line being set on the objectives panel.
[HarmonyLib.HarmonyPatch(typeof(global::PUI_GameObjectives),
    nameof(global::PUI_GameObjectives.SetProgressionObjective))]
static class ProgressionObjectiveSetHook
{
    /// <summary>
    /// ID, getHeaderText and getSubObjtext bind by parameter name and must match the game method's
    /// names exactly. The header and sub-objective texts are passed as the game's Il2Cpp delegates
    /// without being invoked.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPriority(800)]
    static void Before(global::PUI_GameObjectives __instance, int ID,
        Il2CppSystem.Func<string> getHeaderText, Il2CppSystem.Func<string> getSubObjtext)
    {
        // The tuple order (panel, ID, header getter, sub-objective getter) is the payload shape
        // that ProgressionObjectiveSet's hooks receive, and the postfix and finalizer build it the
        // same way.
        GameHooks.ProgressionObjectiveSet.RunBefore((__instance,
            ID, getHeaderText, getSubObjtext));
    }

    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPriority(0)]
    static void After(
        global::PUI_GameObjectives __instance, int ID,
        Il2CppSystem.Func<string> getHeaderText, Il2CppSystem.Func<string> getSubObjtext,
        bool __runOriginal)
    {
        GameHooks.ProgressionObjectiveSet.RunAfter((__instance,
            ID, getHeaderText, getSubObjtext), __runOriginal);
    }

    [HarmonyLib.HarmonyFinalizer]
    [HarmonyLib.HarmonyPriority(0)]
    static System.Exception Faulted(System.Exception __exception,
        global::PUI_GameObjectives __instance, int ID,
        Il2CppSystem.Func<string> getHeaderText, Il2CppSystem.Func<string> getSubObjtext)
    {
        if (__exception != null)
            GameHooks.ProgressionObjectiveSet.RunFaulted((__instance,
                ID, getHeaderText, getSubObjtext), __exception);
        // Returning __exception rethrows it to the game's caller, so the hooks only observe the
        // fault.
        return __exception;
    }
}

// A progression objective line being removed from the objectives panel.
[HarmonyLib.HarmonyPatch(typeof(global::PUI_GameObjectives),
    nameof(global::PUI_GameObjectives.RemoveProgressionObjective))]
static class ProgressionObjectiveRemovedHook
{
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPriority(800)]
    static void Before(
        global::PUI_GameObjectives __instance, int ID)
    {
        // Removal passes only the panel and the objective's ID, as a pair.
        GameHooks.ProgressionObjectiveRemoved.RunBefore((
            __instance, ID));
    }

    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPriority(0)]
    static void After(
        global::PUI_GameObjectives __instance, int ID,
        bool __runOriginal)
    {
        GameHooks.ProgressionObjectiveRemoved.RunAfter((
            __instance, ID), __runOriginal);
    }

    [HarmonyLib.HarmonyFinalizer]
    [HarmonyLib.HarmonyPriority(0)]
    static System.Exception Faulted(System.Exception __exception,
        global::PUI_GameObjectives __instance, int ID)
    {
        if (__exception != null)
            GameHooks.ProgressionObjectiveRemoved.RunFaulted((
                __instance, ID), __exception);
        return __exception;
    }
}

// The objectives panel's cleanup at the end of a level.
[HarmonyLib.HarmonyPatch(typeof(global::PUI_GameObjectives),
    nameof(global::PUI_GameObjectives.OnLevelCleanup))]
static class ObjectivesCleanedHook
{
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPriority(800)]
    static void Before(
        global::PUI_GameObjectives __instance)
    {
        // Level cleanup has no arguments beyond the panel, so the instance itself is the payload.
        GameHooks.ObjectivesCleaned.RunBefore(__instance);
    }

    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPriority(0)]
    static void After(
        global::PUI_GameObjectives __instance, bool __runOriginal) =>
        GameHooks.ObjectivesCleaned.RunAfter(__instance, __runOriginal);

    [HarmonyLib.HarmonyFinalizer]
    [HarmonyLib.HarmonyPriority(0)]
    static System.Exception Faulted(System.Exception __exception,
        global::PUI_GameObjectives __instance)
    {
        if (__exception != null)
            GameHooks.ObjectivesCleaned.RunFaulted(__instance, __exception);
        return __exception;
    }
}
