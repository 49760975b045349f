/*
 * Reports ES_Hibernate.DoEndDetection to GameHooks.HibernateDetectionEnded: with the state object
 * before the call, after it with Harmony's __runOriginal, and on a throw.
 */
using System;
using Enemies;
using HarmonyLib;

namespace ForgeCore;

/// <summary>A sleeping enemy ending its detection of players (ES_Hibernate.DoEndDetection).</summary>
[HarmonyPatch(typeof(ES_Hibernate), nameof(ES_Hibernate.DoEndDetection))]
internal static class HibernateDetectionEndedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(ES_Hibernate __instance) => GameHooks.HibernateDetectionEnded.RunBefore(__instance);

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(ES_Hibernate __instance, bool __runOriginal) => GameHooks.HibernateDetectionEnded.RunAfter(__instance, __runOriginal);

    /// <summary>
    /// The signature is non-nullable, but Harmony passes null after a normal return, so the check
    /// decides whether RunFaulted fires; returning the exception keeps it thrown.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, ES_Hibernate __instance)
    {
        if (__exception != null) GameHooks.HibernateDetectionEnded.RunFaulted(__instance, __exception);
        return __exception;
    }
}
