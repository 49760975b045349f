/*
 * Brackets FirstPersonItemHolder.LateUpdate with GameHooks.FirstPersonHolderLateUpdate handlers,
 * placing the before-handler first among prefixes and the after and fault handlers last.
 */
using HarmonyLib;
using GameAsset = UnityEngine.Object;

namespace ForgeCore;

[HarmonyPatch(typeof(FirstPersonItemHolder), nameof(FirstPersonItemHolder.LateUpdate))]
internal static class FirstPersonHolderLateUpdateHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(FirstPersonItemHolder __instance) => GameHooks.FirstPersonHolderLateUpdate.RunBefore(__instance);
    /// <summary>
    /// __runOriginal tells after-handlers whether the original LateUpdate actually ran or a prefix
    /// cancelled it.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(FirstPersonItemHolder __instance, bool __runOriginal) => GameHooks.FirstPersonHolderLateUpdate.RunAfter(__instance, __runOriginal);
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception Faulted(Exception __exception, FirstPersonItemHolder __instance) { if (__exception != null) GameHooks.FirstPersonHolderLateUpdate.RunFaulted(__instance, __exception); return __exception; }
}
