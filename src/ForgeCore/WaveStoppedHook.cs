/*
 * Reports SurvivalWave.StopEvent to GameHooks.WaveStopped and gives handlers the wave before it
 * stops, after it stops and on any exception.
 */
using HarmonyLib;
using GameAsset = UnityEngine.Object;

namespace ForgeCore;

[HarmonyPatch(typeof(SurvivalWave), nameof(SurvivalWave.StopEvent))]
internal static class WaveStoppedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(SurvivalWave __instance) => GameHooks.WaveStopped.RunBefore(__instance);
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(SurvivalWave __instance, bool __runOriginal) => GameHooks.WaveStopped.RunAfter(__instance, __runOriginal);
    /// <summary>
    /// Returning the exception unchanged keeps the StopEvent failure visible to its caller after
    /// fault handlers have run.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception Faulted(Exception __exception, SurvivalWave __instance) { if (__exception != null) GameHooks.WaveStopped.RunFaulted(__instance, __exception); return __exception; }
}
