/*
 * Harmony patches that turn several game methods into before, after and faulted events on
 * GameHooks channels. Each patch pairs a prefix at Priority.First, so before-handlers see the
 * arguments ahead of other prefixes, with a postfix and a finalizer at Priority.Last, so
 * after-handlers see the final outcome. Where a prefix builds a state object, Harmony hands that
 * same object as __state to the postfix and finalizer of the same call, which fill in results
 * before raising their events. The survival wave, success check and puzzle interaction prefixes
 * can skip the original, and the failed-check postfix can overwrite its result.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ForgeCore;

[HarmonyPatch(typeof(LG_MarkerSpawner), nameof(LG_MarkerSpawner.TrySpawnRandomPrefab))]
static class MarkerSpawnedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(LG_MarkerSpawner __instance, GameData.ExpeditionFunction func,
        float randomSel, float randomRot, float randomRotNoise, out MarkerSpawn __state)
    {
        // The state is built before any handler runs, so RunBefore, RunAfter and RunFaulted all
        // receive one object for this call.
        __state = new(__instance, func, randomSel, randomRot, randomRotNoise);
        GameHooks.MarkerSpawned.RunBefore(__state);
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After(MarkerSpawn __state, bool functionWasSpawned, GameObject spawnedGO, bool __result,
        bool __runOriginal)
    {
        // functionWasSpawned and spawnedGO are the original's own arguments as they stand once it
        // returns; copying them onto the state lets after-handlers read the whole outcome from one
        // object.
        __state.FunctionWasSpawned = functionWasSpawned;
        __state.SpawnedObject = spawnedGO;
        __state.Result = __result;
        // __runOriginal is false when some prefix skipped the method, which tells handlers that
        // Result did not come from the game.
        GameHooks.MarkerSpawned.RunAfter(__state, __runOriginal);
    }

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception Faulted(Exception __exception, MarkerSpawn __state)
    {
        // A finalizer runs whether or not the method threw, so the null check limits RunFaulted to
        // real failures; returning the same exception lets it propagate instead of being
        // swallowed.
        if (__exception != null) GameHooks.MarkerSpawned.RunFaulted(__state, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(LevelGeneration.LG_PrefabSpawner), nameof(LevelGeneration.LG_PrefabSpawner.OnBuild))]
static class PrefabBuiltHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(LevelGeneration.LG_PrefabSpawner __instance, out PrefabBuild __state)
    {
        __state = new(__instance);
        GameHooks.PrefabBuilt.RunBefore(__state);
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After(PrefabBuild __state, GameObject __result, bool __runOriginal)
    {
        __state.Built = __result;
        GameHooks.PrefabBuilt.RunAfter(__state, __runOriginal);
    }

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception Faulted(Exception __exception, PrefabBuild __state)
    {
        if (__exception != null) GameHooks.PrefabBuilt.RunFaulted(__state, __exception);
        return __exception;
    }
}

/// <summary>
/// Carries one ExecuteEvent_Internal call: the event data and duration are fixed at construction,
/// and the postfix fills in Result only after the call.
/// </summary>
public sealed class WorldEventCall
{
    internal WorldEventCall(GameData.WardenObjectiveEventData data, float duration)
    {
        Data = data;
        Duration = duration;
    }

    public GameData.WardenObjectiveEventData Data { get; }
    public float Duration { get; }
    public bool Result { get; internal set; }
}

[HarmonyPatch(typeof(WorldEventManager), nameof(WorldEventManager.ExecuteEvent_Internal))]
static class WorldEventExecutedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(GameData.WardenObjectiveEventData __0, float __1, out WorldEventCall __state)
    {
        // __0 and __1 address the first two arguments by position, so the hook does not depend on
        // their parameter names.
        __state = new(__0, __1);
        GameHooks.WorldEventExecuted.RunBefore(__state);
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After(WorldEventCall __state, bool __result, bool __runOriginal)
    {
        __state.Result = __result;
        GameHooks.WorldEventExecuted.RunAfter(__state, __runOriginal);
    }

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception Faulted(Exception __exception, WorldEventCall __state)
    {
        if (__exception != null) GameHooks.WorldEventExecuted.RunFaulted(__state, __exception);
        return __exception;
    }
}

/// <summary>
/// The type array pins the twelve-argument overload, and ArgumentType.Out marks the fourth, the
/// ushort event id, as an out parameter, which the prefix receives as ref ushort eventID.
/// </summary>
[HarmonyPatch(typeof(Mastermind), nameof(Mastermind.TriggerSurvivalWave), new[] { typeof(AIGraph.AIG_CourseNode),
    typeof(uint), typeof(uint), typeof(ushort), typeof(SurvivalWaveSpawnType), typeof(float), typeof(float),
    typeof(Vector3), typeof(bool), typeof(bool), typeof(Vector3), typeof(string) }, new[] { ArgumentType.Normal,
    ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Normal, ArgumentType.Normal,
    ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal,
    ArgumentType.Normal })]
static class SurvivalWaveStartedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool Before(ref AIGraph.AIG_CourseNode refNode, uint settingsID, uint populationDataID, ref ushort eventID,
        ref SurvivalWaveSpawnType spawnType, float spawnDelay, float areaDistance, ref Vector3 position,
        bool playScreamOnSpawn, bool customSpawnDirection, Vector3 spawnDirection,
        ref string overrideWorldEventFilter, ref bool __result, out SurvivalWaveStart __state)
    {
        // After RunBefore, the node, spawn type, position and world event filter are copied back
        // into the ref parameters, so the original runs with any handler edits; the other
        // arguments reach it unchanged.
        __state = new(refNode, settingsID, populationDataID, spawnType, spawnDelay, areaDistance, position,
            playScreamOnSpawn, customSpawnDirection, spawnDirection, overrideWorldEventFilter);
        GameHooks.SurvivalWaveStarted.RunBefore(__state);
        refNode = __state.RefNode;
        spawnType = __state.SpawnType;
        position = __state.Position;
        overrideWorldEventFilter = __state.WorldEventFilter;

        // When a handler refused the wave, returning false skips the original and reports failure
        // through __result and an event id of 0; the postfix and finalizer still run, with
        // __runOriginal false.
        if (!__state.Refused) return true;
        __result = false;
        eventID = 0;
        return false;
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After(SurvivalWaveStart __state, bool __result, bool __runOriginal)
    {
        __state.Result = __result;
        GameHooks.SurvivalWaveStarted.RunAfter(__state, __runOriginal);
    }

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception Faulted(Exception __exception, SurvivalWaveStart __state)
    {
        if (__exception != null) GameHooks.SurvivalWaveStarted.RunFaulted(__state, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(RundownManager), nameof(RundownManager.OnExpeditionEnded))]
static class ExpeditionEndedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(ExpeditionEndState endState) => GameHooks.ExpeditionEnded.RunBefore(endState);

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After(ExpeditionEndState endState, bool __runOriginal)
        => GameHooks.ExpeditionEnded.RunAfter(endState, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception Faulted(Exception __exception, ExpeditionEndState endState)
    {
        if (__exception != null) GameHooks.ExpeditionEnded.RunFaulted(endState, __exception);
        return __exception;
    }
}

[HarmonyPatch(
    typeof(WardenObjectiveManager),
    nameof(WardenObjectiveManager.CheckExpeditionFailed)
)]
static class ExpeditionFailedCheckedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before()
        => GameHooks.ExpeditionFailedChecked.RunBefore(ExpeditionFailedCheck.Shared);

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After(ref bool __result, bool __runOriginal)
    {
        var check = ExpeditionFailedCheck.Shared;
        // Native keeps the game's answer and Result starts equal to it; after-handlers may change
        // Result, and writing it back to __result makes their verdict the method's return value.
        check.Native = check.Result = __result;
        GameHooks.ExpeditionFailedChecked.RunAfter(check, __runOriginal);
        __result = check.Result;
    }

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception Faulted(Exception __exception)
    {
        if (__exception != null)
            GameHooks.ExpeditionFailedChecked.RunFaulted(ExpeditionFailedCheck.Shared, __exception);
        return __exception;
    }
}

[HarmonyPatch(
    typeof(WardenObjectiveManager),
    nameof(WardenObjectiveManager.CheckExpeditionSuccess)
)]
static class ExpeditionSuccessCheckHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool Before(ref bool __result)
    {
        var result = ExpeditionSuccessResult.Shared;
        // Skipped is read before RunBefore, so whether this call is skipped is settled before its
        // before-handlers run; a skipped check returns false.
        var skip = GameHooks.ExpeditionSuccessCheck.Skipped(result);
        GameHooks.ExpeditionSuccessCheck.RunBefore(result);
        if (!skip) return true;
        __result = false;
        return false;
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After(bool __result, bool __runOriginal)
    {
        var result = ExpeditionSuccessResult.Shared;
        // __result is not taken by ref here, so after-handlers can observe the success answer but
        // cannot change it.
        result.Result = __result;
        GameHooks.ExpeditionSuccessCheck.RunAfter(result, __runOriginal);
    }

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception Faulted(Exception __exception)
    {
        if (__exception != null)
            GameHooks.ExpeditionSuccessCheck.RunFaulted(ExpeditionSuccessResult.Shared, __exception);
        return __exception;
    }
}

[HarmonyPatch(
    typeof(ChainedPuzzles.ChainedPuzzleInstance),
    nameof(ChainedPuzzles.ChainedPuzzleInstance.AttemptInteract),
    typeof(ChainedPuzzles.eChainedPuzzleInteraction)
)]
static class ChainedPuzzleInteractHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool Before(ChainedPuzzles.ChainedPuzzleInstance __instance)
    {
        // As with the success check, the skip decision is read before RunBefore, and returning
        // !skip lets AttemptInteract run only when no skip was asked for.
        var skip = GameHooks.ChainedPuzzleInteract.Skipped(__instance);
        GameHooks.ChainedPuzzleInteract.RunBefore(__instance);
        return !skip;
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After(ChainedPuzzles.ChainedPuzzleInstance __instance, bool __runOriginal)
        => GameHooks.ChainedPuzzleInteract.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception Faulted(ChainedPuzzles.ChainedPuzzleInstance __instance, Exception __exception)
    {
        if (__exception != null)
            GameHooks.ChainedPuzzleInteract.RunFaulted(__instance, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(Player.PlayerManager), nameof(Player.PlayerManager.OnPlayerDespawned))]
static class PlayerDespawnedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(SNetwork.SNet_Player snetPlayer) => GameHooks.PlayerDespawned.RunBefore(snetPlayer);

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After(SNetwork.SNet_Player snetPlayer, bool __runOriginal)
        => GameHooks.PlayerDespawned.RunAfter(snetPlayer, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception Faulted(Exception __exception, SNetwork.SNet_Player snetPlayer)
    {
        if (__exception != null)
            GameHooks.PlayerDespawned.RunFaulted(snetPlayer, __exception);
        return __exception;
    }
}
