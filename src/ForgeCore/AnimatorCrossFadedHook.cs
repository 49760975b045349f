/*
 * Forwards each Animator.CrossFadeInFixedTime(int, float) call, after it runs, to
 * GameHooks.AnimatorCrossFaded with the animator, state hash and whether the original ran.
 */
using HarmonyLib;
using UnityEngine;

namespace ForgeCore
{
	[HarmonyPatch(typeof(Animator), nameof(Animator.CrossFadeInFixedTime), new[] { typeof(int), typeof(float) })]
	internal static class AnimatorCrossFadedHook
	{
		[HarmonyPostfix]
		[HarmonyPriority(Priority.Last)]
		private static void After(Animator __instance, int stateHashName, bool __runOriginal) => GameHooks.AnimatorCrossFaded.RunAfter((__instance, stateHashName), __runOriginal);
	}
}
