/*
 * Lets GameHooks.Fire.Shotgun watch Shotgun.Fire or cancel it, using the same pattern as the
 * bullet weapon hook with its own handler set.
 */
using Gear;
using HarmonyLib;
using GameAsset = UnityEngine.Object;

namespace ForgeCore;

[HarmonyPatch(typeof(Shotgun), nameof(Shotgun.Fire))]
internal static class ShotgunFireHook
{
    /// <summary>
    /// The skip decision is taken before before-handlers run, so nothing they do can change it for
    /// this shot. A skipped shot still reaches after-handlers, with __runOriginal false.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static bool Before(Shotgun __instance) { var skip = GameHooks.Fire.Shotgun.Skipped(__instance); GameHooks.Fire.Shotgun.RunBefore(__instance); return !skip; }
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(Shotgun __instance, bool __runOriginal) => GameHooks.Fire.Shotgun.RunAfter(__instance, __runOriginal);
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception Faulted(Exception __exception, Shotgun __instance) { if (__exception != null) GameHooks.Fire.Shotgun.RunFaulted(__instance, __exception); return __exception; }
}
