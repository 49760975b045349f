/*
 * Wraps BulletWeaponSynced.Fire so its listeners run before and after all other patches and can
 * cancel the call. The prefix decides the skip, the postfix reports whether Fire ran, and the
 * finalizer reports any failure before rethrowing it.
 */
using Gear;
using HarmonyLib;
using GameAsset = UnityEngine.Object;

namespace ForgeCore;

/// <summary>
/// BulletWeaponSynced gets its own event, so listeners can tell its fire apart from BulletWeapon
/// fire.
/// </summary>
[HarmonyPatch(typeof(BulletWeaponSynced), nameof(BulletWeaponSynced.Fire))]
internal static class BulletWeaponSyncedFireHook
{
    /// <summary>
    /// Skipped is read before RunBefore, so before-listeners cannot change this call's skip
    /// decision.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static bool Before(BulletWeaponSynced __instance) { var skip = GameHooks.Fire.BulletWeaponSynced.Skipped(__instance); GameHooks.Fire.BulletWeaponSynced.RunBefore(__instance); return !skip; }
    /// <summary>
    /// This runs even when Fire was skipped, with __runOriginal false.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(BulletWeaponSynced __instance, bool __runOriginal) => GameHooks.Fire.BulletWeaponSynced.RunAfter(__instance, __runOriginal);
    /// <summary>
    /// The exception is returned unchanged, so the game still sees the failure.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception Faulted(Exception __exception, BulletWeaponSynced __instance) { if (__exception != null) GameHooks.Fire.BulletWeaponSynced.RunFaulted(__instance, __exception); return __exception; }
}
