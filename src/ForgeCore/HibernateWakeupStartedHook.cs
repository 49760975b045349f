using System;
using Enemies;
using HarmonyLib;

namespace ForgeCore;

/// <summary>
/// A sleeping enemy starting to wake (ES_HibernateWakeUp.DoWakeup). The arguments are bound by position: __0 whether it
/// was damaged, __1 the player who woke it, __2 the damage, __3 whether a light hit it.
/// </summary>
[HarmonyPatch(typeof(ES_HibernateWakeUp), nameof(ES_HibernateWakeUp.DoWakeup))]
internal static class HibernateWakeupStartedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(ES_HibernateWakeUp __instance, bool __0, int __1, float __2, bool __3)
        => GameHooks.HibernateWakeupStarted.RunBefore((__instance, __0, __1, __2, __3));

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(ES_HibernateWakeUp __instance, bool __0, int __1, float __2, bool __3, bool __runOriginal)
        => GameHooks.HibernateWakeupStarted.RunAfter((__instance, __0, __1, __2, __3), __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, ES_HibernateWakeUp __instance, bool __0, int __1, float __2, bool __3)
    {
        if (__exception != null) GameHooks.HibernateWakeupStarted.RunFaulted((__instance, __0, __1, __2, __3), __exception);
        return __exception;
    }
}
