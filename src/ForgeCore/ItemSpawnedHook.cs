/*
 * Tracks ItemSpawnManager.SpawnItem through one ItemSpawn value that Harmony carries in __state
 * from prefix to postfix and finalizer, so GameHooks.ItemSpawned sees the request before the call
 * and the spawned item after it.
 */
using System;
using HarmonyLib;

namespace ForgeCore
{
	[HarmonyPatch(typeof(ItemSpawnManager), nameof(ItemSpawnManager.SpawnItem))]
	internal static class ItemSpawnedHook
	{
		[HarmonyPrefix]
		[HarmonyPriority(Priority.First)]
		private static void Before(uint persistentID, ItemMode mode, out ItemSpawn __state)
		{
			__state = new ItemSpawn(persistentID, mode);
			GameHooks.ItemSpawned.RunBefore(__state);
		}

		[HarmonyPostfix]
		[HarmonyPriority(Priority.Last)]
		private static void After(ItemSpawn __state, Item __result, bool __runOriginal)
		{
			// When another prefix skipped SpawnItem, Item takes whatever __result that patch left,
			// which is null by default.
			__state.Item = __result;
			GameHooks.ItemSpawned.RunAfter(__state, __runOriginal);
		}

		[HarmonyFinalizer]
		[HarmonyPriority(Priority.Last)]
		private static Exception Faulted(Exception __exception, ItemSpawn __state)
		{
			if (__exception != null) GameHooks.ItemSpawned.RunFaulted(__state, __exception);
			return __exception;
		}
	}
}
