/*
 * Sends each ES_Hibernate.DoStartDetection call to GameHooks.HibernateDetectionStarted in three
 * stages: before the method, after it with __runOriginal, and when it throws.
 */
using System;
using Enemies;
using HarmonyLib;

namespace ForgeCore;

/// <summary>A sleeping enemy starting its detection of players (ES_Hibernate.DoStartDetection).</summary>
[HarmonyPatch(typeof(ES_Hibernate), nameof(ES_Hibernate.DoStartDetection))]
internal static class HibernateDetectionStartedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(ES_Hibernate __instance) => GameHooks.HibernateDetectionStarted.RunBefore(__instance);

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(ES_Hibernate __instance, bool __runOriginal) => GameHooks.HibernateDetectionStarted.RunAfter(__instance, __runOriginal);

    /// <summary>
    /// Despite the non-nullable type, __exception is null when the method returned normally, so
    /// only a real throw calls RunFaulted, and the same exception is returned to keep propagating.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, ES_Hibernate __instance)
    {
        if (__exception != null) GameHooks.HibernateDetectionStarted.RunFaulted(__instance, __exception);
        return __exception;
    }
}
