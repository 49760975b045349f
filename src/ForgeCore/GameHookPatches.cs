/*
 * Harmony patches that forward five game damage methods to GameHooks channels. Each method is
 * patched three ways. A first-priority prefix runs the Before handlers. A last-priority postfix
 * runs the After handlers and passes __runOriginal, which tells whether the original method ran or
 * a prefix skipped it. A finalizer runs the Faulted handlers only when an exception was thrown.
 * The bullet and melee patches pack the instance and the damage packet into a __state tuple. The
 * prefix creates it, and Harmony hands that same tuple to the postfix and the finalizer.
 */
using System;
using HarmonyLib;

namespace ForgeCore;

/// <summary>
/// This patch targets the local player's ReceiveSetDead, which feeds the LocalPlayerDied channel.
/// That channel is the one LocalPlayerDownHooks listens to.
/// </summary>
[HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveSetDead))]
static class LocalPlayerDiedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(Dam_PlayerDamageLocal __instance) => GameHooks.LocalPlayerDied.RunBefore(__instance);

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(Dam_PlayerDamageLocal __instance, bool __runOriginal) => GameHooks.LocalPlayerDied.RunAfter(__instance, __runOriginal);

    /// <summary>
    /// Returning the caught exception makes Harmony rethrow it. Returning null would swallow it, so
    /// Faulted handlers observe the failure without changing the outcome.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, Dam_PlayerDamageLocal __instance)
    {
        if (__exception is not null) GameHooks.LocalPlayerDied.RunFaulted(__instance, __exception);
        return __exception;
    }
}
/// <summary>
/// Each limb damage class declares its own DestroyLimb and gets its own patch and channel. The
/// custom limbs are patched separately below.
/// </summary>
[HarmonyPatch(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.DestroyLimb))]
static class EnemyLimbDestroyedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(Dam_EnemyDamageLimb __instance) => GameHooks.EnemyLimbDestroyed.RunBefore(__instance);

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(Dam_EnemyDamageLimb __instance, bool __runOriginal) => GameHooks.EnemyLimbDestroyed.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, Dam_EnemyDamageLimb __instance)
    {
        if (__exception is not null) GameHooks.EnemyLimbDestroyed.RunFaulted(__instance, __exception);
        return __exception;
    }
}
[HarmonyPatch(typeof(Dam_EnemyDamageLimb_Custom), nameof(Dam_EnemyDamageLimb_Custom.DestroyLimb))]
static class EnemyCustomLimbDestroyedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(Dam_EnemyDamageLimb_Custom __instance) => GameHooks.EnemyCustomLimbDestroyed.RunBefore(__instance);

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(Dam_EnemyDamageLimb_Custom __instance, bool __runOriginal) => GameHooks.EnemyCustomLimbDestroyed.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, Dam_EnemyDamageLimb_Custom __instance)
    {
        if (__exception is not null) GameHooks.EnemyCustomLimbDestroyed.RunFaulted(__instance, __exception);
        return __exception;
    }
}
[HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ReceiveBulletDamage))]
static class EnemyBulletReceivedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(Dam_EnemyDamageBase __instance, pBulletDamageData __0, out (Dam_EnemyDamageBase, pBulletDamageData) __state)
    {
        // The tuple is built before RunBefore, so the Before handlers and the later stages all
        // receive the same instance and packet pair as it arrived at the prefix.
        __state = (__instance, __0);
        GameHooks.EnemyBulletReceived.RunBefore(__state);
    }

    /// <summary>
    /// The postfix reads __state from the prefix instead of taking the arguments again.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After((Dam_EnemyDamageBase, pBulletDamageData) __state, bool __runOriginal) => GameHooks.EnemyBulletReceived.RunAfter(__state, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, (Dam_EnemyDamageBase, pBulletDamageData) __state)
    {
        if (__exception is not null) GameHooks.EnemyBulletReceived.RunFaulted(__state, __exception);
        return __exception;
    }
}
/// <summary>
/// This mirrors the bullet patch for ReceiveMeleeDamage, with pFullDamageData as the packet type.
/// </summary>
[HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ReceiveMeleeDamage))]
static class EnemyMeleeReceivedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(Dam_EnemyDamageBase __instance, pFullDamageData __0, out (Dam_EnemyDamageBase, pFullDamageData) __state)
    {
        __state = (__instance, __0);
        GameHooks.EnemyMeleeReceived.RunBefore(__state);
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After((Dam_EnemyDamageBase, pFullDamageData) __state, bool __runOriginal) => GameHooks.EnemyMeleeReceived.RunAfter(__state, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, (Dam_EnemyDamageBase, pFullDamageData) __state)
    {
        if (__exception is not null) GameHooks.EnemyMeleeReceived.RunFaulted(__state, __exception);
        return __exception;
    }
}
