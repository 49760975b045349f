/*
 * Lets GameHooks.HibernateWakeActivated observe and veto ES_HibernateWakeUp.ActivateState, passing
 * the state, distance, delay and propagated-wakeup flag as one tuple to the before, after and
 * fault handlers.
 */
using System;
using Enemies;
using HarmonyLib;

namespace ForgeCore
{
	[HarmonyPatch(typeof(ES_HibernateWakeUp), nameof(ES_HibernateWakeUp.ActivateState))]
	internal static class HibernateWakeActivatedHook
	{
		[HarmonyPrefix]
		[HarmonyPriority(Priority.First)]
		private static bool Before(ES_HibernateWakeUp __instance, float distance, float delay, bool isPropagatedWakeup)
		{
			var value = (__instance, distance, delay, isPropagatedWakeup);
			// The skip decision is read before RunBefore, and RunBefore still runs when the call
			// is about to be skipped.
			var skip = GameHooks.HibernateWakeActivated.Skipped(value);
			GameHooks.HibernateWakeActivated.RunBefore(value);
			// Returning false tells Harmony to skip the original; the postfix then receives
			// __runOriginal as false.
			return !skip;
		}

		[HarmonyPostfix]
		[HarmonyPriority(Priority.Last)]
		private static void After(ES_HibernateWakeUp __instance, float distance, float delay, bool isPropagatedWakeup, bool __runOriginal) => GameHooks.HibernateWakeActivated.RunAfter((__instance, distance, delay, isPropagatedWakeup), __runOriginal);

		[HarmonyFinalizer]
		[HarmonyPriority(Priority.Last)]
		private static Exception Faulted(Exception __exception, ES_HibernateWakeUp __instance, float distance, float delay, bool isPropagatedWakeup)
		{
			if (__exception != null) GameHooks.HibernateWakeActivated.RunFaulted((__instance, distance, delay, isPropagatedWakeup), __exception);
			return __exception;
		}
	}
}
