using System;
using Il2CppSystem.Collections.Generic;
using HarmonyLib;
using Player;

namespace ForgeCore;

/// <summary>
/// Lets listeners hide a local inventory slot from the game's item check.
/// </summary>
public sealed class LocalItemGate
{
    private readonly string _module;
    private readonly Type _patches;
    /// <summary>
    /// The array is replaced, never changed in place, so Hidden iterates a snapshot even if a
    /// handler subscribes or unsubscribes during the loop.
    /// </summary>
    private Func<InventorySlot, bool>[] _hides = Array.Empty<Func<InventorySlot, bool>>();

    internal LocalItemGate(string module, Type patches)
    {
        _module = module;
        _patches = patches;
    }

    /// <summary>Hides a slot while the returned subscription lives.</summary>
    public IDisposable Hide(Func<InventorySlot, bool> hide)
    {
        if (hide == null) throw new ArgumentNullException(nameof(hide));
        // The patch is installed on the first Hide, not before.
        Patches.Ensure(_module, _patches);
        _hides = [.. _hides, hide];
        // Disposing removes every entry holding this same delegate, so a delegate added twice is
        // removed by either subscription.
        return new Subscription(() =>
            _hides = Array.FindAll(_hides, other => !ReferenceEquals(other, hide)));
    }

    internal bool Hidden(InventorySlot slot)
    {
        foreach (var hide in _hides)
        {
            try
            {
                // The first handler that returns true wins; later handlers are not called.
                if (hide(slot)) return true;
            }
            catch (Exception e)
            {
                // A throwing handler counts as not hiding, and the handlers after it still run.
                // Only the first failure is logged.
                Plugin.Logger.ErrorOnce("core-local-item-held-hook-handler-failed",
                    "A " + _module + " handler failed: " + e);
            }
        }
        return false;
    }
}

/// <summary>
/// Reports a local slot as empty while a listener hides it.
/// </summary>
[HarmonyPatch(typeof(PlayerBackpackManager), nameof(PlayerBackpackManager.HasItem_Local))]
internal static class LocalItemHeldHook
{
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(InventorySlot slot, ref bool __result)
    {
        // Only turns true into false, and asks the handlers only when the game reports the item; a
        // slot is never made to look held.
        if (__result && GameHooks.LocalItemHeld.Hidden(slot)) __result = false;
    }
}

/// <param name="Event">The game's event kind.</param>
/// <param name="Player">
/// The agent the game recorded it against, or null for one with none. Native object;
/// read it inside the handler.
/// </param>
/// <param name="Value">The amount the game recorded with it.</param>
/// <param name="Text">The event's text, when there is one.</param>
/// <param name="Metadata">
/// The event's own data as the game passed it, possibly none. Shared; do not modify it.
/// </param>
public readonly record struct GameEventPost(
    GameEvent.eGameEvent Event,
    PlayerAgent Player,
    float Value,
    string Text,
    Il2CppSystem.Collections.Generic.Dictionary<string, string> Metadata);

/// <summary>
/// Each stage builds a new GameEventPost from the arguments, so Player and Metadata are the game's
/// own objects, not copies.
/// </summary>
[HarmonyPatch(typeof(GameEvent.GameEventManager), nameof(GameEvent.GameEventManager.PostEvent),
              new[] { typeof(GameEvent.eGameEvent), typeof(PlayerAgent), typeof(float),
                      typeof(string), typeof(Il2CppSystem.Collections.Generic.Dictionary<string, string>) })]
internal static class GameEventPostedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    private static void Before(GameEvent.eGameEvent __0, PlayerAgent __1, float __2,
        string __3, Il2CppSystem.Collections.Generic.Dictionary<string, string> __4)
    {
        GameHooks.GameEventPosted.RunBefore(new GameEventPost(__0, __1, __2, __3, __4));
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(GameEvent.eGameEvent __0, PlayerAgent __1, float __2,
        string __3, Il2CppSystem.Collections.Generic.Dictionary<string, string> __4, bool __runOriginal)
    {
        GameHooks.GameEventPosted.RunAfter(
            new GameEventPost(__0, __1, __2, __3, __4), __runOriginal);
    }

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, GameEvent.eGameEvent __0,
        PlayerAgent __1, float __2, string __3, Il2CppSystem.Collections.Generic.Dictionary<string, string> __4)
    {
        if (__exception != null)
            GameHooks.GameEventPosted.RunFaulted(
                new GameEventPost(__0, __1, __2, __3, __4), __exception);
        return __exception;
    }
}

/// <summary>Reads a replicated player before the game publishes them.</summary>
[HarmonyPatch(typeof(PlayerReplicationManager), nameof(PlayerReplicationManager.OnSpawn))]
internal static class PlayerReplicationSpawnedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    private static void Before(pPlayerSpawnData __0) => GameHooks.PlayerReplicationSpawned.RunBefore(__0);

    /// <summary>
    /// Unlike the other hooks, this postfix runs early rather than last, so listeners may see the
    /// spawn before other postfixes react to it.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.VeryHigh)]
    private static void After(pPlayerSpawnData __0, bool __runOriginal)
        => GameHooks.PlayerReplicationSpawned.RunAfter(__0, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, pPlayerSpawnData __0)
    {
        if (__exception != null) GameHooks.PlayerReplicationSpawned.RunFaulted(__0, __exception);
        return __exception;
    }
}

/// <summary>
/// Reads a replicated player before the game replaces or removes their agent.
/// </summary>
[HarmonyPatch(typeof(PlayerReplicationManager), nameof(PlayerReplicationManager.OnDeSpawn))]
internal static class PlayerReplicationDespawnedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    private static void Before(PlayerReplicationManager __instance)
        => GameHooks.PlayerReplicationDespawned.RunBefore(__instance);

    /// <summary>
    /// Also runs early, as with the spawn postfix above.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.VeryHigh)]
    private static void After(PlayerReplicationManager __instance, bool __runOriginal)
        => GameHooks.PlayerReplicationDespawned.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, PlayerReplicationManager __instance)
    {
        if (__exception != null) GameHooks.PlayerReplicationDespawned.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>Reads a player entry before the game copies it into its list.</summary>
[HarmonyPatch(typeof(PlayerManager), nameof(PlayerManager.OnPlayerSpawned))]
internal static class PlayerManagerSpawnedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    private static void Before(pPlayerSpawnData __0) => GameHooks.PlayerManagerSpawned.RunBefore(__0);

    [HarmonyPostfix, HarmonyPriority(Priority.VeryHigh)]
    private static void After(pPlayerSpawnData __0, bool __runOriginal)
        => GameHooks.PlayerManagerSpawned.RunAfter(__0, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, pPlayerSpawnData __0)
    {
        if (__exception != null) GameHooks.PlayerManagerSpawned.RunFaulted(__0, __exception);
        return __exception;
    }
}
