/*
 * Forwards eight game methods to the matching GameHooks events: progression objectives set and
 * removed, the objectives cleanup, the two Warden Intel sub-objective messages, finding a new
 * master during migration, and players added to or removed from the session. Each patch class
 * calls RunBefore from a very-high-priority prefix and RunAfter from a last-priority postfix,
 * passing along whether the original ran. A finalizer calls RunFaulted only when an exception
 * escaped. Arguments travel as one value: a tuple, the instance, the player, or an IntelMessage
 * that the prefix builds and hands on through Harmony's __state.
 */
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using LevelGeneration;
using Player;
using SNetwork;
using System;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// A vanilla SetProgressionObjective. Args are the real (header, sub
/// objective) delegates as-is, not resolved text.
/// </summary>
[HarmonyPatch(typeof(PUI_GameObjectives), nameof(PUI_GameObjectives.SetProgressionObjective))]
internal static class ProgressionObjectiveSetHook
{
    /// <summary>
    /// Very high priority runs this ahead of lower-priority prefixes, so listeners see the call
    /// before those can change or skip it. The text delegates are passed without being invoked.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Before(PUI_GameObjectives __instance, int ID,
                                Il2CppSystem.Func<string> getHeaderText, Il2CppSystem.Func<string> getSubObjtext) =>
        GameHooks.ProgressionObjectiveSet.RunBefore((__instance, ID, getHeaderText, getSubObjtext));

    /// <summary>
    /// Last priority runs this after other postfixes. __runOriginal is false when some prefix
    /// skipped the game method, and RunAfter receives it so listeners can tell.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(PUI_GameObjectives __instance, int ID,
                               Il2CppSystem.Func<string> getHeaderText, Il2CppSystem.Func<string> getSubObjtext,
                               bool __runOriginal) =>
        GameHooks.ProgressionObjectiveSet.RunAfter((__instance, ID, getHeaderText, getSubObjtext), __runOriginal);

    /// <summary>
    /// Harmony runs a finalizer whether or not the method threw. With a null __exception, nothing
    /// is reported.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, PUI_GameObjectives __instance, int ID,
                                      Il2CppSystem.Func<string> getHeaderText, Il2CppSystem.Func<string> getSubObjtext)
    {
        if (__exception != null)
            GameHooks.ProgressionObjectiveSet.RunFaulted((__instance, ID, getHeaderText, getSubObjtext), __exception);
        // Returning the exception unchanged keeps it thrown to the caller; returning null would
        // swallow it.
        return __exception;
    }
}

/// <summary>A vanilla RemoveProgressionObjective.</summary>
[HarmonyPatch(typeof(PUI_GameObjectives), nameof(PUI_GameObjectives.RemoveProgressionObjective))]
internal static class ProgressionObjectiveRemovedHook
{
    /// <summary>
    /// Only the objective ID identifies what is removed, so there is no text to pass.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Before(PUI_GameObjectives __instance, int ID) =>
        GameHooks.ProgressionObjectiveRemoved.RunBefore((__instance, ID));

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(PUI_GameObjectives __instance, int ID, bool __runOriginal) =>
        GameHooks.ProgressionObjectiveRemoved.RunAfter((__instance, ID), __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, PUI_GameObjectives __instance, int ID)
    {
        if (__exception != null)
            GameHooks.ProgressionObjectiveRemoved.RunFaulted((__instance, ID), __exception);
        return __exception;
    }
}

/// <summary>A vanilla PUI_GameObjectives.OnLevelCleanup, level teardown.</summary>
[HarmonyPatch(typeof(PUI_GameObjectives), nameof(PUI_GameObjectives.OnLevelCleanup))]
internal static class ObjectivesCleanedHook
{
    /// <summary>
    /// Carries only the objectives instance; the teardown method has no other arguments.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Before(PUI_GameObjectives __instance) =>
        GameHooks.ObjectivesCleaned.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(PUI_GameObjectives __instance, bool __runOriginal) =>
        GameHooks.ObjectivesCleaned.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, PUI_GameObjectives __instance)
    {
        if (__exception != null)
            GameHooks.ObjectivesCleaned.RunFaulted(__instance, __exception);
        // Rethrows as the other finalizers do, so a failing cleanup is not hidden by the event.
        return __exception;
    }
}

/// <summary>One vanilla Warden Intel sub-objective message; all arguments in one value.</summary>
/// <param name="Intel">The object that is showing the message.</param>
/// <param name="LastText">What was shown before.</param>
/// <param name="NewText">What is about to be shown.</param>
/// <param name="IsAdditional">Whether the new text adds to, rather than replaces, what is shown.</param>
/// <param name="Size">The text size the caller asked for.</param>
/// <param name="Duration">How long the caller wants it up.</param>
public readonly record struct IntelMessage(PUI_WardenIntel Intel, string LastText, string NewText,
                                            bool IsAdditional, float Size, float Duration);

/// <summary>
/// A vanilla PUI_WardenIntel.ShowSubObjectiveMessage. The arguments are copied into one struct.
/// </summary>
[HarmonyPatch(typeof(PUI_WardenIntel), nameof(PUI_WardenIntel.ShowSubObjectiveMessage))]
internal static class SubObjectiveShownHook
{
    /// <summary>
    /// The struct is built once here. Harmony hands the same __state to the postfix and finalizer,
    /// so all three report identical arguments without repeating the parameter list.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Before(PUI_WardenIntel __instance, string lastSubObj, string newSubObj,
                                bool isAdditional, float size, float duration, out IntelMessage __state)
    {
        __state = new IntelMessage(__instance, lastSubObj, newSubObj, isAdditional, size, duration);
        // IntelMessage is a readonly struct, so listeners cannot change through it the text the
        // game goes on to show.
        GameHooks.SubObjectiveShown.RunBefore(__state);
    }

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(IntelMessage __state, bool __runOriginal) =>
        GameHooks.SubObjectiveShown.RunAfter(__state, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, IntelMessage __state)
    {
        // The struct still holds the arguments of the call that threw, so the fault can be matched
        // to its message.
        if (__exception != null)
            GameHooks.SubObjectiveShown.RunFaulted(__state, __exception);
        return __exception;
    }
}

/// <summary>
/// A vanilla PUI_WardenIntel.ShowPrioritySubObjectiveMessage, on its own
/// event.
/// </summary>
[HarmonyPatch(typeof(PUI_WardenIntel), nameof(PUI_WardenIntel.ShowPrioritySubObjectiveMessage))]
internal static class PrioritySubObjectiveShownHook
{
    /// <summary>
    /// Same shape as SubObjectiveShownHook but raises PrioritySubObjectiveShown, so listeners can
    /// tell the two kinds of message apart.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Before(PUI_WardenIntel __instance, string lastSubObj, string newSubObj,
                                bool isAdditional, float size, float duration, out IntelMessage __state)
    {
        __state = new IntelMessage(__instance, lastSubObj, newSubObj, isAdditional, size, duration);
        GameHooks.PrioritySubObjectiveShown.RunBefore(__state);
    }

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(IntelMessage __state, bool __runOriginal) =>
        GameHooks.PrioritySubObjectiveShown.RunAfter(__state, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, IntelMessage __state)
    {
        if (__exception != null)
            GameHooks.PrioritySubObjectiveShown.RunFaulted(__state, __exception);
        return __exception;
    }
}

/// <summary>
/// A vanilla SNet_SyncManager.OnFoundNewMasterDuringMigration.
/// </summary>
[HarmonyPatch(typeof(SNet_SyncManager), nameof(SNet_SyncManager.OnFoundNewMasterDuringMigration))]
internal static class MasterMigrationFoundHook
{
    /// <summary>
    /// Passes only the sync manager; no other argument of the call is read here.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Before(SNet_SyncManager __instance) =>
        GameHooks.MasterMigrationFound.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(SNet_SyncManager __instance, bool __runOriginal) =>
        GameHooks.MasterMigrationFound.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, SNet_SyncManager __instance)
    {
        if (__exception != null)
            GameHooks.MasterMigrationFound.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>
/// A vanilla SNet_SessionHub.AddPlayerToSession.
/// </summary>
[HarmonyPatch(typeof(SNet_SessionHub), nameof(SNet_SessionHub.AddPlayerToSession))]
internal static class SessionPlayerAddedHook
{
    /// <summary>
    /// __0 binds the first argument by position, so this works whatever name the game gives that
    /// parameter.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Before(SNet_Player __0) => GameHooks.SessionPlayerAdded.RunBefore(__0);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(SNet_Player __0, bool __runOriginal) => GameHooks.SessionPlayerAdded.RunAfter(__0, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, SNet_Player __0)
    {
        // A player add that throws still reaches RunFaulted with the same player.
        if (__exception != null) GameHooks.SessionPlayerAdded.RunFaulted(__0, __exception);
        return __exception;
    }
}

/// <summary>A vanilla SNet_SessionHub.RemovePlayerFromSession.</summary>
[HarmonyPatch(typeof(SNet_SessionHub), nameof(SNet_SessionHub.RemovePlayerFromSession))]
internal static class SessionPlayerRemovedHook
{
    /// <summary>
    /// Binds the player by position, as the add hook does.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Before(SNet_Player __0) =>
        GameHooks.SessionPlayerRemoved.RunBefore(__0);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(SNet_Player __0, bool __runOriginal) =>
        GameHooks.SessionPlayerRemoved.RunAfter(__0, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, SNet_Player __0)
    {
        // Reports the failed removal with the player who was being removed, then rethrows below.
        if (__exception != null)
            GameHooks.SessionPlayerRemoved.RunFaulted(__0, __exception);
        return __exception;
    }
}
