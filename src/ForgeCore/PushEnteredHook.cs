/*
 * Reports MWS_Push.Enter to GameHooks.PushEntered through before, after and fault handlers. The
 * prefix returns void, so handlers can watch the push state being entered but cannot stop it, and
 * exceptions still propagate after RunFaulted.
 */
using Gear;
using HarmonyLib;
using GameAsset = UnityEngine.Object;

namespace ForgeCore;

[HarmonyPatch(typeof(MWS_Push), nameof(MWS_Push.Enter))]
internal static class PushEnteredHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(MWS_Push __instance) => GameHooks.PushEntered.RunBefore(__instance);
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(MWS_Push __instance, bool __runOriginal) => GameHooks.PushEntered.RunAfter(__instance, __runOriginal);
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception Faulted(Exception __exception, MWS_Push __instance) { if (__exception != null) GameHooks.PushEntered.RunFaulted(__instance, __exception); return __exception; }
}
