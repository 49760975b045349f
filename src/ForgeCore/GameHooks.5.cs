/*
 * Harmony patches that report world events, survival waves, expedition ends, the expedition
 * failure and success checks, chained puzzle interactions and player despawns to the matching
 * GameHooks channels. Each patch follows the same order: a very-high-priority prefix calls
 * RunBefore, a last-priority postfix calls RunAfter with Harmony's __runOriginal flag, and a
 * finalizer hands any thrown exception to RunFaulted. Where listeners may change arguments or
 * results, the prefix builds a state object and the postfix and finalizer receive that same
 * object, either through Harmony's __state or through a Shared instance reused on every call. Some
 * prefixes can stop the game's method from running.
 */
using System;
using GameData;
using HarmonyLib;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// Reads a world event as the game executes it. The data block is shared with
/// the game and must not be changed.
/// </summary>
[HarmonyPatch(typeof(WorldEventManager), nameof(WorldEventManager.ExecuteEvent_Internal))]
internal static class WorldEventExecutedHook
{
    /// <summary>
    /// The WorldEventCall is stored in __state so the postfix and finalizer of this class receive
    /// the same object that listeners saw before the call.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    private static void Before(WardenObjectiveEventData __0, float __1, out WorldEventCall __state)
    {
        __state = new WorldEventCall(__0, __1);
        GameHooks.WorldEventExecuted.RunBefore(__state);
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(WorldEventCall __state, bool __result, bool __runOriginal)
    {
        // The game's return value is written onto the shared state before RunAfter, so
        // after-listeners read it from the same object.
        __state.Result = __result;
        GameHooks.WorldEventExecuted.RunAfter(__state, __runOriginal);
    }

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, WorldEventCall __state)
    {
        // Returning the exception unchanged keeps it thrown; returning null here would make
        // Harmony swallow it.
        if (__exception != null) GameHooks.WorldEventExecuted.RunFaulted(__state, __exception);
        return __exception;
    }
}

/// <summary>
/// Sees one complete wave request, and can stop it before it starts. A listener
/// can reposition it, choose its spawn type, and redirect pre-placed spawns to
/// another world event filter.
/// </summary>
[HarmonyPatch(typeof(Mastermind), nameof(Mastermind.TriggerSurvivalWave),
              new[] { typeof(AIGraph.AIG_CourseNode), typeof(uint), typeof(uint),
                      typeof(ushort), typeof(SurvivalWaveSpawnType),
                      typeof(float), typeof(float), typeof(Vector3),
                      typeof(bool), typeof(bool),
                      typeof(Vector3), typeof(string) },
              new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal,
                      ArgumentType.Out, ArgumentType.Normal, ArgumentType.Normal,
                      ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal,
                      ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal })]
internal static class SurvivalWaveStartedHook
{
    // Harmony binds these parameters by name, so they must keep the game method's parameter names.
    // The by-ref arguments are copied into a SurvivalWaveStart, and listeners in RunBefore may
    // change the node, spawn type, position and filter on it.
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    private static bool Before(ref AIGraph.AIG_CourseNode refNode, uint settingsID,
        uint populationDataID, ref ushort eventID, ref SurvivalWaveSpawnType spawnType,
        float spawnDelay, float areaDistance, ref Vector3 position,
        bool playScreamOnSpawn, bool customSpawnDirection, Vector3 spawnDirection,
        ref string overrideWorldEventFilter, ref bool __result,
        out SurvivalWaveStart __state)
    {
        __state = new SurvivalWaveStart(
            refNode, settingsID, populationDataID, spawnType, spawnDelay,
            areaDistance, position, playScreamOnSpawn, customSpawnDirection,
            spawnDirection, overrideWorldEventFilter);
        GameHooks.SurvivalWaveStarted.RunBefore(__state);

        // The possibly changed values are written back into the ref arguments, so the game's
        // method runs with what listeners chose.
        refNode = __state.RefNode;
        spawnType = __state.SpawnType;
        position = __state.Position;
        overrideWorldEventFilter = __state.WorldEventFilter;
        // Returning true lets the game's method run; returning false skips it.
        if (!__state.Refused) return true;

        // When a listener refused the wave, the method reports false, and eventID is set to 0
        // because the skipped method no longer assigns this out argument.
        __result = false;
        eventID = 0;
        return false;
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(SurvivalWaveStart __state, bool __result, bool __runOriginal)
    {
        // The postfix also runs after a refusal; __runOriginal is then false and __result is the
        // false set above.
        __state.Result = __result;
        GameHooks.SurvivalWaveStarted.RunAfter(__state, __runOriginal);
    }

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, SurvivalWaveStart __state)
    {
        if (__exception != null) GameHooks.SurvivalWaveStarted.RunFaulted(__state, __exception);
        return __exception;
    }
}

/// <summary>Reads an expedition's outcome once, after the game evaluates it.</summary>
[HarmonyPatch(typeof(RundownManager), nameof(RundownManager.OnExpeditionEnded))]
internal static class ExpeditionEndedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    private static void Before(ExpeditionEndState endState)
    {
        GameHooks.ExpeditionEnded.RunBefore(endState);
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(ExpeditionEndState endState, bool __runOriginal)
    {
        GameHooks.ExpeditionEnded.RunAfter(endState, __runOriginal);
    }

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, ExpeditionEndState endState)
    {
        if (__exception != null) GameHooks.ExpeditionEnded.RunFaulted(endState, __exception);
        return __exception;
    }
}

/// <summary>
/// Lets a mod's own failure condition fail the expedition. The game's native result
/// stays on the check.
/// </summary>
[HarmonyPatch(typeof(WardenObjectiveManager), nameof(WardenObjectiveManager.CheckExpeditionFailed))]
internal static class ExpeditionFailedCheckedHook
{
    /// <summary>
    /// ExpeditionFailedCheck.Shared is a single object reused for every check, so its values are
    /// overwritten on each call.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    private static void Before()
    {
        GameHooks.ExpeditionFailedChecked.RunBefore(ExpeditionFailedCheck.Shared);
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(ref bool __result, bool __runOriginal)
    {
        var check = ExpeditionFailedCheck.Shared;
        // Native keeps the game's answer, while Result starts equal to it and may be changed by
        // listeners. For example, the game returns false, a listener sets Result to true, and
        // CheckExpeditionFailed then returns true.
        check.Native = check.Result = __result;
        GameHooks.ExpeditionFailedChecked.RunAfter(check, __runOriginal);
        // The possibly changed Result becomes the method's return value.
        __result = check.Result;
    }

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception)
    {
        if (__exception != null)
            GameHooks.ExpeditionFailedChecked.RunFaulted(
                ExpeditionFailedCheck.Shared, __exception);
        return __exception;
    }
}

/// <summary>
/// Lets a mod decide whether the expedition has succeeded, or skip the game's
/// own check. The game's result is reported on the shared result afterwards.
/// </summary>
[HarmonyPatch(typeof(WardenObjectiveManager),
              nameof(WardenObjectiveManager.CheckExpeditionSuccess))]
internal static class ExpeditionSuccessCheckHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    private static bool Before(ref bool __result)
    {
        // ExpeditionSuccessResult.Shared is one object reused for every check.
        var result = ExpeditionSuccessResult.Shared;
        // Skipped is read before RunBefore runs, so nothing a before-listener does can change
        // whether this call is skipped.
        bool skipped = GameHooks.ExpeditionSuccessCheck.Skipped(result);
        GameHooks.ExpeditionSuccessCheck.RunBefore(result);
        if (!skipped) return true;

        // A skipped check reports false, meaning not succeeded.
        __result = false;
        return false;
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(bool __result, bool __runOriginal)
    {
        var result = ExpeditionSuccessResult.Shared;
        // Result holds the game's answer, or the false set by a skip; __runOriginal tells
        // after-listeners which case occurred.
        result.Result = __result;
        GameHooks.ExpeditionSuccessCheck.RunAfter(result, __runOriginal);
    }

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception)
    {
        if (__exception != null)
            GameHooks.ExpeditionSuccessCheck.RunFaulted(
                ExpeditionSuccessResult.Shared, __exception);
        return __exception;
    }
}

/// <summary>
/// Reports a chained puzzle's interaction attempt, and lets a listener skip it.
/// </summary>
[HarmonyPatch(typeof(ChainedPuzzles.ChainedPuzzleInstance),
              nameof(ChainedPuzzles.ChainedPuzzleInstance.AttemptInteract),
              new[] { typeof(ChainedPuzzles.eChainedPuzzleInteraction) })]
internal static class ChainedPuzzleInteractHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    private static bool Before(ChainedPuzzles.ChainedPuzzleInstance __instance)
    {
        // As in the success check, the skip decision is taken before before-listeners run, and a
        // true value stops AttemptInteract from running.
        bool skipped = GameHooks.ChainedPuzzleInteract.Skipped(__instance);
        GameHooks.ChainedPuzzleInteract.RunBefore(__instance);
        return !skipped;
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(ChainedPuzzles.ChainedPuzzleInstance __instance, bool __runOriginal)
    {
        GameHooks.ChainedPuzzleInteract.RunAfter(__instance, __runOriginal);
    }

    // Harmony matches these parameters by name, so their order differing from the other finalizers
    // does not matter.
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(
        ChainedPuzzles.ChainedPuzzleInstance __instance, Exception? __exception)
    {
        if (__exception != null)
            GameHooks.ChainedPuzzleInteract.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>Reads a player leaving before the game clears their agent.</summary>
[HarmonyPatch(typeof(Player.PlayerManager), nameof(Player.PlayerManager.OnPlayerDespawned))]
internal static class PlayerDespawnedHook
{
    /// <summary>
    /// The parameter must keep the name snetPlayer to match the game method's argument.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    private static void Before(SNetwork.SNet_Player snetPlayer)
    {
        GameHooks.PlayerDespawned.RunBefore(snetPlayer);
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(SNetwork.SNet_Player snetPlayer, bool __runOriginal)
    {
        GameHooks.PlayerDespawned.RunAfter(snetPlayer, __runOriginal);
    }

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, SNetwork.SNet_Player snetPlayer)
    {
        // The exception is forwarded to listeners and then returned so the game still sees it.
        if (__exception != null) GameHooks.PlayerDespawned.RunFaulted(snetPlayer, __exception);
        return __exception;
    }
}
