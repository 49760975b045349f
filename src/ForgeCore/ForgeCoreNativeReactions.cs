/*
 * Forwards game event posts and player spawn and despawn calls to GameHooks channels as before,
 * after and faulted events. No patch here keeps __state: each stage builds its payload afresh from
 * the positional arguments, so the GameEventPost seen after the call is a new value equal to the
 * one seen before it. The two replication hooks and the player manager spawn hook run their
 * postfixes at Priority.First, ahead of other postfixes, while their finalizers stay at
 * Priority.Last.
 */
using System;
using GameEvent;
using HarmonyLib;
using Il2CppSystem.Collections.Generic;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// Bundles PostEvent's five arguments into one value so a single handler signature covers the call;
/// Metadata holds the dictionary passed to PostEvent itself, since a record struct stores the
/// reference.
/// </summary>
public readonly record struct GameEventPost(eGameEvent Event, PlayerAgent Player, float Value, string Text, Dictionary<string, string> Metadata);

/// <summary>
/// The explicit parameter types select the five-argument PostEvent overload, and Dictionary
/// resolves to Il2CppSystem.Collections.Generic through the using directive.
/// </summary>
[HarmonyPatch(typeof(GameEventManager), nameof(GameEventManager.PostEvent), typeof(eGameEvent), typeof(PlayerAgent), typeof(float), typeof(string), typeof(Dictionary<string, string>))]
static class GameEventPostedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(eGameEvent __0, PlayerAgent __1, float __2, string __3, Dictionary<string, string> __4)
        => GameHooks.GameEventPosted.RunBefore(new(__0, __1, __2, __3, __4));
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After(eGameEvent __0, PlayerAgent __1, float __2, string __3, Dictionary<string, string> __4, bool __runOriginal)
        => GameHooks.GameEventPosted.RunAfter(new(__0, __1, __2, __3, __4), __runOriginal);
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception? Faulted(Exception? __exception, eGameEvent __0, PlayerAgent __1, float __2, string __3, Dictionary<string, string> __4)
    {
        // The finalizer also runs after successful calls, so only a non-null exception raises
        // RunFaulted; returning it rethrows it unchanged.
        if (__exception != null) GameHooks.GameEventPosted.RunFaulted(new(__0, __1, __2, __3, __4), __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(PlayerReplicationManager), nameof(PlayerReplicationManager.OnSpawn))]
static class PlayerReplicationSpawnedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(pPlayerSpawnData __0) => GameHooks.PlayerReplicationSpawned.RunBefore(__0);
    [HarmonyPostfix, HarmonyPriority(Priority.First)]
    static void After(pPlayerSpawnData __0, bool __runOriginal) => GameHooks.PlayerReplicationSpawned.RunAfter(__0, __runOriginal);
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception? Faulted(Exception? __exception, pPlayerSpawnData __0)
    {
        if (__exception != null) GameHooks.PlayerReplicationSpawned.RunFaulted(__0, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(PlayerReplicationManager), nameof(PlayerReplicationManager.OnDeSpawn))]
static class PlayerReplicationDespawnedHook
{
    /// <summary>
    /// Despawn handlers receive the PlayerReplicationManager instance itself rather than spawn
    /// data.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(PlayerReplicationManager __instance) => GameHooks.PlayerReplicationDespawned.RunBefore(__instance);
    [HarmonyPostfix, HarmonyPriority(Priority.First)]
    static void After(PlayerReplicationManager __instance, bool __runOriginal) => GameHooks.PlayerReplicationDespawned.RunAfter(__instance, __runOriginal);
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception? Faulted(Exception? __exception, PlayerReplicationManager __instance)
    {
        if (__exception != null) GameHooks.PlayerReplicationDespawned.RunFaulted(__instance, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(PlayerManager), nameof(PlayerManager.OnPlayerSpawned))]
static class PlayerManagerSpawnedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(pPlayerSpawnData __0) => GameHooks.PlayerManagerSpawned.RunBefore(__0);
    [HarmonyPostfix, HarmonyPriority(Priority.First)]
    static void After(pPlayerSpawnData __0, bool __runOriginal) => GameHooks.PlayerManagerSpawned.RunAfter(__0, __runOriginal);
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception? Faulted(Exception? __exception, pPlayerSpawnData __0)
    {
        if (__exception != null) GameHooks.PlayerManagerSpawned.RunFaulted(__0, __exception);
        return __exception;
    }
}
