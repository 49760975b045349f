/*
 * Harmony patches on Dam_PlayerDamageBase pass incoming player damage and infection changes to
 * hooks held on PlayerHits. For damage, the prefix lets one hook rewrite the amount and return a
 * HitState. Harmony then carries that state to the postfix when the original returns, or to the
 * finalizer when it throws. Infection uses a float in the same way, and its prefix can veto the
 * change. A hook that throws is logged once and does not stop the game method.
 */
using System;
using Agents;

namespace ForgeCore;

internal static class PlayerHitObserveHooks
{
    [HarmonyLib.HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.OnIncomingDamage))]
    [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Observe(Dam_PlayerDamageBase __instance, ref float damage, Agent sourceAgent, out HitState __state)
    {
        // The default lets the postfix and finalizer receive a state even when no hook is set or
        // the hook throws.
        __state = default;
        // The delegate is copied to a local so the null check and the call use the same delegate.
        PlayerHits.HitBefore hook = PlayerHits.HitBeforeCall;
        if (hook != null) try
        {
            // Damage is passed by reference, so a change here reaches the original method and the
            // watchers below. With last priority, this runs after prefixes of higher priority.
            __state = hook(__instance, ref damage, sourceAgent);
        }
        catch (Exception error)
        {
            Plugin.Logger.ErrorOnce("core-player-hit-observer-failed", "The player hit observer failed: " + error);
        }

        try
        {
            // Watchers run even when the hook threw, and they see the damage as it stands after
            // the hook.
            PlayerHits.RunWatchers(__instance, damage, sourceAgent);
        }
        catch (Exception error)
        {
            Plugin.Logger.ErrorOnce("core-player-hit-watcher-failed", "A player hit watcher failed: " + error);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.OnIncomingDamage))]
    [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Observed(Dam_PlayerDamageBase __instance, Agent sourceAgent, HitState __state)
    {
        Action<Dam_PlayerDamageBase, Agent?, HitState>? hook = PlayerHits.HitAfter;
        if (hook == null) return;
        try
        {
            hook(__instance, sourceAgent, __state);
        }
        catch (Exception error)
        {
            Plugin.Logger.ErrorOnce("core-player-hit-observer-failed", "The player hit observer failed: " + error);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.OnIncomingDamage))]
    [HarmonyLib.HarmonyFinalizer, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static Exception? Faulted(Exception? __exception, HitState __state)
    {
        // With no exception, returning null leaves the call's outcome unchanged.
        if (__exception == null) return null;
        try { PlayerHits.HitFaulted?.Invoke(__state); }
        catch (Exception error) { Plugin.Logger.ErrorOnce("core-player-hit-observer-failed", "The player hit observer failed: " + error); }
        // Returning the exception keeps it thrown after HitFaulted has seen the state.
        return __exception;
    }
}

internal static class PlayerInfectionHooks
{
    [HarmonyLib.HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ModifyInfection))]
    [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static bool InfectionBefore(Dam_PlayerDamageBase __instance, pInfection data, out float __state)
    {
        // NaN stays the state when InfectionBefore is unset or throws before assigning.
        __state = float.NaN;
        try
        {
            Func<Dam_PlayerDamageBase, float>? before = PlayerHits.InfectionBefore;
            if (before != null) __state = before(__instance);
            // A false return makes Harmony skip ModifyInfection, but InfectionAfter still runs as
            // a postfix.
            return PlayerHits.AllowInfection(__instance, data);
        }
        catch (Exception error)
        {
            Plugin.Logger.ErrorOnce("core-player-infection-hook-failed", "A player infection hook failed: " + error);
            // Returning true lets ModifyInfection run when a hook has failed.
            return true;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ModifyInfection))]
    [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void InfectionAfter(Dam_PlayerDamageBase __instance, pInfection data, float __state)
    {
        try { PlayerHits.InfectionAfter?.Invoke(__instance, data, __state); }
        catch (Exception error) { Plugin.Logger.ErrorOnce("core-player-infection-observer-failed", "The player infection observer failed: " + error); }
    }
}
