/*
 * Lets code rewrite, observe and watch the damage and infection that reach a player. For incoming
 * damage, Redirect runs first among the prefixes and replaces the amount. Observe runs last: the
 * observer may adjust the amount again and capture a HitState, and then the watchers receive the
 * final amount. That state reaches the postfix after a normal return, or the finalizer when the
 * call threw. Infection works the same way, with a veto and a float snapshot. Each hook catches
 * and logs its own errors.
 */
using Agents;
using GameData;
using HarmonyLib;
using Player;

namespace ForgeCore;

internal static class PlayerHitHooks
{
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.OnIncomingDamage))]
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Redirect(Dam_PlayerDamageBase __instance, ref float damage, Agent? sourceAgent)
    {
        // If the redirect throws, the assignment never happens and the original amount goes
        // through.
        try { damage = PlayerHits.RedirectDamage(__instance, damage, sourceAgent); }
        catch (System.Exception error) { Plugin.Logger.ErrorOnce("core-player-hit-redirect-failed", $"A player hit redirect failed: {error}"); }
    }

    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.OnIncomingDamage))]
    [HarmonyPrefix, HarmonyPriority(Priority.Last)]
    private static void Observe(Dam_PlayerDamageBase __instance, ref float damage, Agent? sourceAgent, out HitState __state)
    {
        // This default is what After or Faulted receives when no observer is set or Before throws.
        __state = default;
        IPlayerHitObserver? observer = PlayerHits.HitObserver;
        if (observer is not null)
            try { __state = observer.Before(__instance, ref damage, sourceAgent); }
            catch (System.Exception error) { Plugin.Logger.ErrorOnce("core-player-hit-observer-failed", $"The player hit observer failed: {error}"); }
        // Watchers run even when the observer failed, and they see the amount after every earlier
        // prefix.
        try { PlayerHits.RunWatchers(__instance, damage, sourceAgent); }
        catch (System.Exception error) { Plugin.Logger.ErrorOnce("core-player-hit-watcher-failed", $"A player hit watcher failed: {error}"); }
    }

    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.OnIncomingDamage))]
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Observed(Dam_PlayerDamageBase __instance, Agent? sourceAgent, HitState __state)
    {
        IPlayerHitObserver? observer = PlayerHits.HitObserver;
        if (observer is null) return;
        try { observer.After(__instance, sourceAgent, __state); }
        catch (System.Exception error) { Plugin.Logger.ErrorOnce("core-player-hit-observer-failed", $"The player hit observer failed: {error}"); }
    }

    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.OnIncomingDamage))]
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static System.Exception? Faulted(System.Exception? __exception, HitState __state)
    {
        if (__exception is not null)
            try { PlayerHits.HitObserver?.Faulted(__state); }
            catch (System.Exception error) { Plugin.Logger.ErrorOnce("core-player-hit-observer-failed", $"The player hit observer failed: {error}"); }
        // Returning the exception unchanged keeps it thrown; returning null would swallow it.
        return __exception;
    }

    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ModifyInfection))]
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool InfectionBefore(Dam_PlayerDamageBase __instance, pInfection data, out float __state)
    {
        // NaN stands for no observer reading, and the postfix receives it as is.
        __state = float.NaN;
        // If the observer's Before throws, AllowInfection is never asked and the infection goes
        // ahead.
        try
        {
            IInfectionObserver? observer = PlayerHits.InfectionObserver;
            if (observer is not null) __state = observer.Before(__instance);
            // A false result skips the game's ModifyInfection, but the postfix still runs.
            return PlayerHits.AllowInfection(__instance, data);
        }
        catch (System.Exception error) { Plugin.Logger.ErrorOnce("core-player-infection-hook-failed", $"A player infection hook failed: {error}"); return true; }
    }

    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ModifyInfection))]
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void InfectionAfter(Dam_PlayerDamageBase __instance, pInfection data, float __state)
    {
        try { PlayerHits.InfectionObserver?.After(__instance, data, __state); }
        catch (System.Exception error) { Plugin.Logger.ErrorOnce("core-player-infection-observer-failed", $"The player infection observer failed: {error}"); }
    }
}
