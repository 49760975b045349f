/*
 * Applies the same cancel-and-observe wrapper to ShotgunSynced.Fire, routed to
 * GameHooks.Fire.ShotgunSynced so the synced shotgun has a handler set separate from Shotgun's.
 */
using Gear;
using HarmonyLib;
using GameAsset = UnityEngine.Object;

namespace ForgeCore;

[HarmonyPatch(typeof(ShotgunSynced), nameof(ShotgunSynced.Fire))]
internal static class ShotgunSyncedFireHook
{
    /// <summary>
    /// A true result from Skipped becomes a false return, which tells Harmony to leave out the
    /// original Fire for this call.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static bool Before(ShotgunSynced __instance) { var skip = GameHooks.Fire.ShotgunSynced.Skipped(__instance); GameHooks.Fire.ShotgunSynced.RunBefore(__instance); return !skip; }
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(ShotgunSynced __instance, bool __runOriginal) => GameHooks.Fire.ShotgunSynced.RunAfter(__instance, __runOriginal);
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception Faulted(Exception __exception, ShotgunSynced __instance) { if (__exception != null) GameHooks.Fire.ShotgunSynced.RunFaulted(__instance, __exception); return __exception; }
}
