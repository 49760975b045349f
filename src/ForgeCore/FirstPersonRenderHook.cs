using System;
using HarmonyLib;

namespace ForgeCore;

/// <summary>
/// The first-person camera's render pass (FPS_Render.OnRenderImage), once per rendered frame. Listeners get the
/// FPS_Render instance; keep them cheap.
/// </summary>
[HarmonyPatch(typeof(FPS_Render), nameof(FPS_Render.OnRenderImage))]
internal static class FirstPersonRenderHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(FPS_Render __instance) => GameHooks.FirstPersonRender.RunBefore(__instance);

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(FPS_Render __instance, bool __runOriginal) => GameHooks.FirstPersonRender.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, FPS_Render __instance)
    {
        if (__exception != null) GameHooks.FirstPersonRender.RunFaulted(__instance, __exception);
        return __exception;
    }
}
