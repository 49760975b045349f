/*
 * Wraps two MineDeployerInstance methods, OnSpawn and SyncedPickup, each in its own patch class.
 * Each class forwards to a separate GameHooks event before the call, after it with __runOriginal,
 * and on a thrown exception, which is then rethrown. Prefixes run first and postfixes and
 * finalizers last among all patches, so handlers see the call before and after other patches'
 * changes.
 */
using System;
using HarmonyLib;
using Player;

namespace ForgeCore
{
	[HarmonyPatch(typeof(MineDeployerInstance), nameof(MineDeployerInstance.OnSpawn))]
	internal static class MineSpawnedHook
	{
		[HarmonyPrefix]
		[HarmonyPriority(Priority.First)]
		private static void Before(MineDeployerInstance __instance) => GameHooks.MineSpawned.RunBefore(__instance);

		[HarmonyPostfix]
		[HarmonyPriority(Priority.Last)]
		private static void After(MineDeployerInstance __instance, bool __runOriginal) => GameHooks.MineSpawned.RunAfter(__instance, __runOriginal);

		[HarmonyFinalizer]
		[HarmonyPriority(Priority.Last)]
		private static Exception Faulted(Exception __exception, MineDeployerInstance __instance)
		{
			if (__exception != null) GameHooks.MineSpawned.RunFaulted(__instance, __exception);
			return __exception;
		}
	}

	[HarmonyPatch(typeof(MineDeployerInstance), nameof(MineDeployerInstance.SyncedPickup))]
	internal static class MinePickedUpHook
	{
		[HarmonyPrefix]
		[HarmonyPriority(Priority.First)]
		private static void Before(MineDeployerInstance __instance, PlayerAgent __0) => GameHooks.MinePickedUp.RunBefore((__instance, __0));

		[HarmonyPostfix]
		[HarmonyPriority(Priority.Last)]
		private static void After(MineDeployerInstance __instance, PlayerAgent __0, bool __runOriginal) => GameHooks.MinePickedUp.RunAfter((__instance, __0), __runOriginal);

		[HarmonyFinalizer]
		[HarmonyPriority(Priority.Last)]
		private static Exception Faulted(Exception __exception, MineDeployerInstance __instance, PlayerAgent __0)
		{
			if (__exception != null) GameHooks.MinePickedUp.RunFaulted((__instance, __0), __exception);
			return __exception;
		}
	}
}
