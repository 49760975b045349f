/*
 * Lets GameHooks.Fire.BulletWeapon watch BulletWeapon.Fire and optionally cancel it, running its
 * before, after and fault handlers around each call.
 */
using Gear;
using HarmonyLib;
using GameAsset = UnityEngine.Object;

namespace ForgeCore;

[HarmonyPatch(typeof(BulletWeapon), nameof(BulletWeapon.Fire))]
internal static class BulletWeaponFireHook
{
    /// <summary>
    /// Skipped is read before RunBefore, so before-handlers still run on a cancelled shot. A true
    /// Skipped becomes a false return, which asks Harmony not to run the original Fire.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static bool Before(BulletWeapon __instance) { var skip = GameHooks.Fire.BulletWeapon.Skipped(__instance); GameHooks.Fire.BulletWeapon.RunBefore(__instance); return !skip; }
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(BulletWeapon __instance, bool __runOriginal) => GameHooks.Fire.BulletWeapon.RunAfter(__instance, __runOriginal);
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception Faulted(Exception __exception, BulletWeapon __instance) { if (__exception != null) GameHooks.Fire.BulletWeapon.RunFaulted(__instance, __exception); return __exception; }
}
