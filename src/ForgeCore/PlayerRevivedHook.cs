/*
 * Reports PLOC_Downed.OnPlayerRevived to GameHooks.PlayerRevived and passes the downed-state
 * instance to before, after and fault handlers. The void prefix cannot cancel the revive.
 */
using HarmonyLib;
using GameAsset = UnityEngine.Object;

namespace ForgeCore;

[HarmonyPatch(typeof(PLOC_Downed), nameof(PLOC_Downed.OnPlayerRevived))]
internal static class PlayerRevivedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(PLOC_Downed __instance) => GameHooks.PlayerRevived.RunBefore(__instance);
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(PLOC_Downed __instance, bool __runOriginal) => GameHooks.PlayerRevived.RunAfter(__instance, __runOriginal);
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception Faulted(Exception __exception, PLOC_Downed __instance) { if (__exception != null) GameHooks.PlayerRevived.RunFaulted(__instance, __exception); return __exception; }
}
