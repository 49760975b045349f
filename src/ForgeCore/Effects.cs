/*
 * Wraps two game methods, the hibernating enemy's noise response and the enemy AI's
 * propagated-target injection, in Harmony prefix, postfix and finalizer patches that forward each
 * call to a matching GameHooks channel. The prefix runs first among prefixes and the postfix and
 * finalizer run last, so channel listeners see the call around every other patch. The arguments
 * are passed as a tuple, or as the instance alone.
 */
using System;
using Enemies;
using HarmonyLib;

namespace ForgeCore;

[HarmonyPatch(typeof(EB_Hibernating), nameof(EB_Hibernating.OnNoiseDetected))]
internal static class HibernatingNoiseHeardHook {
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(EB_Hibernating __instance, ref NM_NoiseData noiseData, float distance01) {
        GameHooks.HibernatingNoiseHeard.RunBefore(new ValueTuple<EB_Hibernating, NM_NoiseData, float>(__instance, noiseData, distance01));
    }

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(EB_Hibernating __instance, ref NM_NoiseData noiseData, float distance01, bool __runOriginal) {
        // __runOriginal is false when some prefix skipped the game method, so listeners can tell a
        // skipped call from one that ran.
        GameHooks.HibernatingNoiseHeard.RunAfter(new ValueTuple<EB_Hibernating, NM_NoiseData, float>(__instance, noiseData, distance01), __runOriginal);
    }

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, EB_Hibernating __instance, ref NM_NoiseData noiseData, float distance01) {
        if (__exception is not null)
            GameHooks.HibernatingNoiseHeard.RunFaulted(new ValueTuple<EB_Hibernating, NM_NoiseData, float>(__instance, noiseData, distance01), __exception);
        // Returning the exception unchanged lets it keep propagating; returning null would swallow
        // it.
        return __exception;
    }
}

[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.InjectPropagatedTarget))]
internal static class EnemyTargetInjectedHook {
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(EnemyAI __instance) {
        GameHooks.EnemyTargetInjected.RunBefore(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(EnemyAI __instance, bool __runOriginal) {
        GameHooks.EnemyTargetInjected.RunAfter(__instance, __runOriginal);
    }

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, EnemyAI __instance) {
        if (__exception is not null)
            GameHooks.EnemyTargetInjected.RunFaulted(__instance, __exception);
        return __exception;
    }
}
