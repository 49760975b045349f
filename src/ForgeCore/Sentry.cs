/*
 * Reports sentry gun events to GameHooks in two ways. Three patch classes each wrap one method
 * (gear spawn complete, FireBullet, despawn) with an event of their own. SentryLifecycleHook
 * patches seven SentryGunInstance methods at once and tags each call with a SentryStep.
 * OnGearSpawnComplete and OnDespawn appear in both sets, so one such call raises its dedicated
 * event and a lifecycle event. Prefixes run first and postfixes and finalizers last, and every
 * finalizer rethrows the exception after reporting it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Player;

namespace ForgeCore
{
	[HarmonyPatch(typeof(SentryGunInstance), nameof(SentryGunInstance.OnGearSpawnComplete))]
	internal static class SentryGearSpawnedHook
	{
		[HarmonyPrefix]
		[HarmonyPriority(Priority.First)]
		private static void Before(SentryGunInstance __instance) => GameHooks.SentryGearSpawned.RunBefore(__instance);

		[HarmonyPostfix]
		[HarmonyPriority(Priority.Last)]
		private static void After(SentryGunInstance __instance, bool __runOriginal) => GameHooks.SentryGearSpawned.RunAfter(__instance, __runOriginal);

		[HarmonyFinalizer]
		[HarmonyPriority(Priority.Last)]
		private static Exception Faulted(Exception __exception, SentryGunInstance __instance)
		{
			if (__exception != null) GameHooks.SentryGearSpawned.RunFaulted(__instance, __exception);
			return __exception;
		}
	}

	/// <summary>
	/// FireBullet is patched on the firing component, not on SentryGunInstance, so handlers receive
	/// that component rather than the sentry.
	/// </summary>
	[HarmonyPatch(typeof(SentryGunInstance_Firing_Bullets), nameof(SentryGunInstance_Firing_Bullets.FireBullet))]
	internal static class SentryFiredHook
	{
		[HarmonyPrefix]
		[HarmonyPriority(Priority.First)]
		private static void Before(SentryGunInstance_Firing_Bullets __instance) => GameHooks.SentryFired.RunBefore(__instance);

		[HarmonyPostfix]
		[HarmonyPriority(Priority.Last)]
		private static void After(SentryGunInstance_Firing_Bullets __instance, bool __runOriginal) => GameHooks.SentryFired.RunAfter(__instance, __runOriginal);

		[HarmonyFinalizer]
		[HarmonyPriority(Priority.Last)]
		private static Exception Faulted(Exception __exception, SentryGunInstance_Firing_Bullets __instance)
		{
			if (__exception != null) GameHooks.SentryFired.RunFaulted(__instance, __exception);
			return __exception;
		}
	}

	[HarmonyPatch(typeof(SentryGunInstance), nameof(SentryGunInstance.OnDespawn))]
	internal static class SentryDespawnedHook
	{
		[HarmonyPrefix]
		[HarmonyPriority(Priority.First)]
		private static void Before(SentryGunInstance __instance) => GameHooks.SentryDespawned.RunBefore(__instance);

		[HarmonyPostfix]
		[HarmonyPriority(Priority.Last)]
		private static void After(SentryGunInstance __instance, bool __runOriginal) => GameHooks.SentryDespawned.RunAfter(__instance, __runOriginal);

		[HarmonyFinalizer]
		[HarmonyPriority(Priority.Last)]
		private static Exception Faulted(Exception __exception, SentryGunInstance __instance)
		{
			if (__exception != null) GameHooks.SentryDespawned.RunFaulted(__instance, __exception);
			return __exception;
		}
	}

	/// <summary>
	/// With no target in the attribute, Harmony applies this class's prefix, postfix and finalizer
	/// to every method that TargetMethods yields.
	/// </summary>
	[HarmonyPatch]
	internal static class SentryLifecycleHook
	{
		/// <summary>
		/// Every name here needs a matching case in StepOf; otherwise Call throws
		/// ArgumentOutOfRangeException inside the patch whenever that method runs.
		/// </summary>
		private static readonly string[] Methods = new[] { nameof(SentryGunInstance.OnGearSpawnComplete), nameof(SentryGunInstance.PickUp), nameof(SentryGunInstance.SyncedPickup), nameof(SentryGunInstance.OnDespawn), nameof(SentryGunInstance.OnDestroy), nameof(SentryGunInstance.OnBackpackCleanupCallback), nameof(SentryGunInstance.CleanUp) };
		private static IEnumerable<MethodBase> TargetMethods()
		{
			// DeclaredMethod finds only methods declared on SentryGunInstance itself, and a
			// missing name throws, so patching fails instead of leaving the method unpatched.
			foreach (var name in Methods) yield return AccessTools.DeclaredMethod(typeof(SentryGunInstance), name) ?? throw new MissingMethodException(nameof(SentryGunInstance), name);
		}

		/// <summary>
		/// Maps a patched method's name to its step, for example "OnDestroy" to SentryStep.Destroy;
		/// any other name throws.
		/// </summary>
		internal static SentryStep StepOf(string method) => method switch { nameof(SentryGunInstance.OnGearSpawnComplete) => SentryStep.GearSpawnComplete, nameof(SentryGunInstance.PickUp) => SentryStep.PickUp, nameof(SentryGunInstance.SyncedPickup) => SentryStep.SyncedPickup, nameof(SentryGunInstance.OnDespawn) => SentryStep.Despawn, nameof(SentryGunInstance.OnDestroy) => SentryStep.Destroy, nameof(SentryGunInstance.OnBackpackCleanupCallback) => SentryStep.BackpackCleanup, nameof(SentryGunInstance.CleanUp) => SentryStep.CleanUp, _ => throw new ArgumentOutOfRangeException(nameof(method), method, "Not a sentry lifecycle method.") };
		internal static SentryCall Call(SentryGunInstance sentry, MethodBase method, object[] args)
		{
			// The step comes from the name of __originalMethod, because one patch serves all seven
			// methods.
			var step = StepOf(method.Name);
			// Only PickUp and SyncedPickup carry a player. SyncedPickup(agent) becomes (sentry,
			// SyncedPickup, agent), while OnDestroy gives a null player, and so does a first
			// argument that is not a PlayerAgent.
			return new SentryCall(sentry, step, (step is SentryStep.PickUp || step is SentryStep.SyncedPickup) && args.Length > 0 ? args[0] as PlayerAgent : null);
		}

		[HarmonyPrefix]
		[HarmonyPriority(Priority.First)]
		private static void Before(SentryGunInstance __instance, MethodBase __originalMethod, object[] __args) => GameHooks.SentryLifecycle.RunBefore(Call(__instance, __originalMethod, __args));

		[HarmonyPostfix]
		[HarmonyPriority(Priority.Last)]
		private static void After(SentryGunInstance __instance, MethodBase __originalMethod, object[] __args, bool __runOriginal) => GameHooks.SentryLifecycle.RunAfter(Call(__instance, __originalMethod, __args), __runOriginal);

		[HarmonyFinalizer]
		[HarmonyPriority(Priority.Last)]
		private static Exception Faulted(Exception __exception, SentryGunInstance __instance, MethodBase __originalMethod, object[] __args)
		{
			if (__exception != null) GameHooks.SentryLifecycle.RunFaulted(Call(__instance, __originalMethod, __args), __exception);
			return __exception;
		}
	}
}
