/*
 * Lets GameHooks.MeleeAttackDamage observe and cancel MeleeWeaponFirstPerson.DoAttackDamage,
 * passing the weapon, damage data and push flag as one tuple to the before, after and fault
 * handlers.
 */
using System;
using Gear;
using HarmonyLib;

namespace ForgeCore
{
	[HarmonyPatch(typeof(MeleeWeaponFirstPerson), nameof(MeleeWeaponFirstPerson.DoAttackDamage))]
	internal static class MeleeAttackDamageHook
	{
		[HarmonyPrefix]
		[HarmonyPriority(Priority.First)]
		private static bool Before(MeleeWeaponFirstPerson __instance, MeleeWeaponDamageData data, bool isPush)
		{
			var value = (__instance, data, isPush);
			// Skipped is checked before RunBefore, so before handlers still run for a hit that
			// will be cancelled.
			var skip = GameHooks.MeleeAttackDamage.Skipped(value);
			GameHooks.MeleeAttackDamage.RunBefore(value);
			// A false return stops the original from running; the postfix still runs and receives
			// __runOriginal as false.
			return !skip;
		}

		[HarmonyPostfix]
		[HarmonyPriority(Priority.Last)]
		private static void After(MeleeWeaponFirstPerson __instance, MeleeWeaponDamageData data, bool isPush, bool __runOriginal) => GameHooks.MeleeAttackDamage.RunAfter((__instance, data, isPush), __runOriginal);

		[HarmonyFinalizer]
		[HarmonyPriority(Priority.Last)]
		private static Exception Faulted(Exception __exception, MeleeWeaponFirstPerson __instance, MeleeWeaponDamageData data, bool isPush)
		{
			if (__exception != null) GameHooks.MeleeAttackDamage.RunFaulted((__instance, data, isPush), __exception);
			return __exception;
		}
	}
}
