/*
 * Reports ItemEquippable.TryTriggerReloadAnimationSequence to GameHooks.ReloadAnimationStarted,
 * with before, after and fault handlers around each call.
 */
using HarmonyLib;
using GameAsset = UnityEngine.Object;

namespace ForgeCore;

[HarmonyPatch(typeof(ItemEquippable), nameof(ItemEquippable.TryTriggerReloadAnimationSequence))]
internal static class ReloadAnimationStartedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(ItemEquippable __instance) => GameHooks.ReloadAnimationStarted.RunBefore(__instance);
    /// <summary>
    /// After-handlers run even when the original was cancelled by another prefix, and __runOriginal
    /// lets them tell the two cases apart.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(ItemEquippable __instance, bool __runOriginal) => GameHooks.ReloadAnimationStarted.RunAfter(__instance, __runOriginal);
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception Faulted(Exception __exception, ItemEquippable __instance) { if (__exception != null) GameHooks.ReloadAnimationStarted.RunFaulted(__instance, __exception); return __exception; }
}
