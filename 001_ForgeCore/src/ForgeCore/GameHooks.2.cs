using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Agents;
using Enemies;
using UnityEngine;

namespace ForgeCore;

// One prefix/postfix per real game method, each publishing its outcome
// to the matching GameHooks event.

[HarmonyPatch(typeof(EnemySync), nameof(EnemySync.OnDespawn))]
internal static class EnemySyncDespawnedHook
{
    /// <summary>
    /// Prefixes run first so handlers see the call before other mods' prefixes change it. Postfixes
    /// and finalizers run last so they see the final outcome.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(EnemySync __instance)
        => GameHooks.EnemySyncDespawned.RunBefore(__instance);

    /// <summary>
    /// __runOriginal is false when some prefix skipped the game method. Handlers get it so they can
    /// tell a skipped call from a real one.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After(EnemySync __instance, bool __runOriginal)
        => GameHooks.EnemySyncDespawned.RunAfter(__instance, __runOriginal);

    /// <summary>
    /// A Harmony finalizer runs whether or not the method threw. Handlers are told only when there
    /// is an exception.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception? Faulted(Exception? __exception, EnemySync __instance)
    {
        if (__exception != null) GameHooks.EnemySyncDespawned.RunFaulted(__instance, __exception);
        // Returning the exception unchanged lets it propagate as before. Returning null here would
        // swallow it.
        return __exception;
    }
}

[HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ProcessReceivedDamage))]
internal static class EnemyDamageReceivedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(Dam_EnemyDamageBase __instance, ref float damage,
                       Agent damageSource, Vector3 position, Vector3 direction,
                       ES_HitreactType hitreact, bool tryForceHitreact, int limbID,
                       float staggerDamageMulti, DamageNoiseLevel damageNoiseLevel,
                       uint gearCategoryId, out EnemyDamageCall __state)
    {
        // __state carries this one call record from the prefix to the postfix and the finalizer,
        // so all three stages see the same object.
        __state = new EnemyDamageCall(__instance, damage, damageSource, position,
                                      direction, hitreact, tryForceHitreact, limbID,
                                      staggerDamageMulti, damageNoiseLevel, gearCategoryId);
        GameHooks.EnemyDamageReceived.RunBefore(__state);
        // Only damage is a ref parameter, so it is the only value a RunBefore handler can change
        // for the game method. Edits to other fields of the record are not passed on.
        damage = __state.Damage;
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After(EnemyDamageCall __state, bool __result, bool __runOriginal)
    {
        // __result is the game method's return value, recorded before handlers run.
        __state.Applied = __result;
        GameHooks.EnemyDamageReceived.RunAfter(__state, __runOriginal);
    }

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception? Faulted(Exception? __exception, EnemyDamageCall __state)
    {
        if (__exception != null) GameHooks.EnemyDamageReceived.RunFaulted(__state, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveSetDead))]
internal static class LocalPlayerDiedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(Dam_PlayerDamageLocal __instance)
        => GameHooks.LocalPlayerDied.RunBefore(__instance);

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After(Dam_PlayerDamageLocal __instance, bool __runOriginal)
        => GameHooks.LocalPlayerDied.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception? Faulted(Exception? __exception, Dam_PlayerDamageLocal __instance)
    {
        if (__exception != null) GameHooks.LocalPlayerDied.RunFaulted(__instance, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.DestroyLimb))]
internal static class EnemyLimbDestroyedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(Dam_EnemyDamageLimb __instance)
        => GameHooks.EnemyLimbDestroyed.RunBefore(__instance);

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After(Dam_EnemyDamageLimb __instance, bool __runOriginal)
        => GameHooks.EnemyLimbDestroyed.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception? Faulted(Exception? __exception, Dam_EnemyDamageLimb __instance)
    {
        if (__exception != null) GameHooks.EnemyLimbDestroyed.RunFaulted(__instance, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(Dam_EnemyDamageLimb_Custom), nameof(Dam_EnemyDamageLimb_Custom.DestroyLimb))]
internal static class EnemyCustomLimbDestroyedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(Dam_EnemyDamageLimb_Custom __instance)
        => GameHooks.EnemyCustomLimbDestroyed.RunBefore(__instance);

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After(Dam_EnemyDamageLimb_Custom __instance, bool __runOriginal)
        => GameHooks.EnemyCustomLimbDestroyed.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception? Faulted(Exception? __exception, Dam_EnemyDamageLimb_Custom __instance)
    {
        if (__exception != null) GameHooks.EnemyCustomLimbDestroyed.RunFaulted(__instance, __exception);
        return __exception;
    }
}

// ---- Shot / hit outcome hooks. ----

[HarmonyPatch]
internal static class EnemyHitSentHook
{
    /// <summary>
    /// One prefix serves both methods, so parameters are bound by position: __0 damage, __1 source,
    /// __2 position. Both methods must keep those types in that order.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.DeclaredMethod(typeof(Dam_EnemyDamageBase), "BulletDamage");
        yield return AccessTools.DeclaredMethod(typeof(Dam_EnemyDamageBase), "MeleeDamage");
    }

    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(Dam_EnemyDamageBase __instance, float __0, Agent __1, Vector3 __2,
                       out (Dam_EnemyDamageBase, Agent, Vector3, float) __state)
    {
        // The tuple puts damage last, unlike the parameter order: (instance, source, position,
        // damage).
        __state = (__instance, __1, __2, __0);
        GameHooks.EnemyHitSent.RunBefore(__state);
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After((Dam_EnemyDamageBase, Agent, Vector3, float) __state,
                      bool __runOriginal)
        => GameHooks.EnemyHitSent.RunAfter(__state, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception? Faulted(Exception? __exception,
                              (Dam_EnemyDamageBase, Agent, Vector3, float) __state)
    {
        if (__exception != null) GameHooks.EnemyHitSent.RunFaulted(__state, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ReceiveBulletDamage))]
internal static class EnemyBulletReceivedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(Dam_EnemyDamageBase __instance, pBulletDamageData __0,
                       out (Dam_EnemyDamageBase, pBulletDamageData) __state)
    {
        // The received packet is captured before the game method runs, and the same tuple goes to
        // the postfix and the finalizer.
        __state = (__instance, __0);
        GameHooks.EnemyBulletReceived.RunBefore(__state);
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After((Dam_EnemyDamageBase, pBulletDamageData) __state, bool __runOriginal)
        => GameHooks.EnemyBulletReceived.RunAfter(__state, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception? Faulted(Exception? __exception,
                              (Dam_EnemyDamageBase, pBulletDamageData) __state)
    {
        if (__exception != null) GameHooks.EnemyBulletReceived.RunFaulted(__state, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ReceiveMeleeDamage))]
internal static class EnemyMeleeReceivedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(Dam_EnemyDamageBase __instance, pFullDamageData __0,
                       out (Dam_EnemyDamageBase, pFullDamageData) __state)
    {
        __state = (__instance, __0);
        GameHooks.EnemyMeleeReceived.RunBefore(__state);
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After((Dam_EnemyDamageBase, pFullDamageData) __state, bool __runOriginal)
        => GameHooks.EnemyMeleeReceived.RunAfter(__state, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception? Faulted(Exception? __exception,
                              (Dam_EnemyDamageBase, pFullDamageData) __state)
    {
        if (__exception != null) GameHooks.EnemyMeleeReceived.RunFaulted(__state, __exception);
        return __exception;
    }
}
