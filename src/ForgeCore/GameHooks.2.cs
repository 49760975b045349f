/*
 * Attaches Harmony prefix, postfix and finalizer patches to game damage and death methods and
 * forwards each call to a GameHooks event. RunBefore fires before the game method, RunAfter fires
 * after it with Harmony's __runOriginal flag, and RunFaulted fires only when the method threw. The
 * simple hooks pass __instance as the event value. The hit hooks pack their arguments into a tuple
 * once in the prefix and hand it through Harmony's __state to the postfix and finalizer, so all
 * three stages report the very same value.
 */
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

[HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveSetDead))]
internal static class LocalPlayerDiedHook
{
    /// <summary>
    /// Priority.First puts this prefix ahead of other prefixes, so handlers see the call before any
    /// other patch can alter or skip it.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(Dam_PlayerDamageLocal __instance)
        => GameHooks.LocalPlayerDied.RunBefore(__instance);

    /// <summary>
    /// __runOriginal is false when some prefix skipped the game method; RunAfter still fires and
    /// passes the flag on, so after-handlers can tell that case apart.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After(Dam_PlayerDamageLocal __instance, bool __runOriginal)
        => GameHooks.LocalPlayerDied.RunAfter(__instance, __runOriginal);

    /// <summary>
    /// Harmony runs the finalizer whether or not the method threw. __exception is null on a normal
    /// return, and returning it unchanged keeps the same error thrown instead of swallowing it.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    static Exception? Faulted(Exception? __exception, Dam_PlayerDamageLocal __instance)
    {
        if (__exception != null) GameHooks.LocalPlayerDied.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>
/// Bound to the base limb type's DestroyLimb; the custom limb type below has its own patch class.
/// </summary>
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

/// <summary>
/// The custom limb type reports through its own event, EnemyCustomLimbDestroyed, separate from
/// EnemyLimbDestroyed.
/// </summary>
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
        // DeclaredMethod looks only at methods declared on Dam_EnemyDamageBase itself, and finds
        // them by name alone.
        yield return AccessTools.DeclaredMethod(typeof(Dam_EnemyDamageBase), "BulletDamage");
        yield return AccessTools.DeclaredMethod(typeof(Dam_EnemyDamageBase), "MeleeDamage");
    }

    /// <summary>
    /// A prefix that declares an out __state must assign it; Harmony then hands that value to the
    /// postfix and finalizer of this same class.
    /// </summary>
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

    /// <summary>
    /// Works for both target methods because it reads nothing from their parameters, only the tuple
    /// the prefix built.
    /// </summary>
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

    /// <summary>
    /// Takes only __state and __runOriginal, so after-handlers get the packet as the prefix
    /// captured it, not reread from the arguments.
    /// </summary>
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
    /// <summary>
    /// Same shape as the bullet hook, with the pFullDamageData argument of ReceiveMeleeDamage.
    /// </summary>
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
