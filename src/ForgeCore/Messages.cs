/*
 * Wraps the two Warden intel message methods in Harmony patches that report each call to GameHooks
 * before it runs, after it runs, and when it throws. The prefix packs the call's arguments into
 * one IntelMessage. Harmony hands that value as __state to the postfix and finalizer of the same
 * patch class, so all three stages see the same values.
 */
using System;
using HarmonyLib;

namespace ForgeCore;

/// The arguments of one Warden intel line.
public readonly record struct IntelMessage(
    global::PUI_WardenIntel Intel,
    string LastText,
    string NewText,
    bool IsAdditional,
    float Size,
    float Duration);

[HarmonyLib.HarmonyPatch(typeof(global::PUI_WardenIntel),
    nameof(global::PUI_WardenIntel.ShowSubObjectiveMessage))]
static class SubObjectiveShownHook
{
    /// <summary>
    /// Priority 800 puts this prefix ahead of default-priority prefixes, so RunBefore sees the call
    /// before other patches can skip or change it. The postfix and finalizer at 0 run after the
    /// others.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPriority(800)]
    static void Before(global::PUI_WardenIntel __instance,
        string lastSubObj, string newSubObj, bool isAdditional, float size, float duration,
        out IntelMessage __state)
    {
        __state = new IntelMessage(__instance, lastSubObj, newSubObj, isAdditional, size, duration);
        GameHooks.SubObjectiveShown.RunBefore(__state);
    }

    /// <summary>
    /// __runOriginal is false when some prefix skipped the game's method, which lets RunAfter tell
    /// a skipped call from one that ran.
    /// </summary>
    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPriority(0)]
    static void After(IntelMessage __state, bool __runOriginal) =>
        GameHooks.SubObjectiveShown.RunAfter(__state, __runOriginal);

    // A fault is reported once and passed on unchanged.
    [HarmonyLib.HarmonyFinalizer]
    [HarmonyLib.HarmonyPriority(0)]
    static Exception Faulted(Exception __exception, IntelMessage __state)
    {
        // Returning the exception makes Harmony rethrow it, while returning null would swallow it.
        if (__exception != null)
            GameHooks.SubObjectiveShown.RunFaulted(__state, __exception);
        return __exception;
    }
}

[HarmonyLib.HarmonyPatch(typeof(global::PUI_WardenIntel),
    nameof(global::PUI_WardenIntel.ShowPrioritySubObjectiveMessage))]
static class PrioritySubObjectiveShownHook
{
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPriority(800)]
    static void Before(global::PUI_WardenIntel __instance,
        string lastSubObj, string newSubObj, bool isAdditional, float size, float duration,
        out IntelMessage __state)
    {
        __state = new IntelMessage(__instance, lastSubObj, newSubObj, isAdditional, size, duration);
        GameHooks.PrioritySubObjectiveShown.RunBefore(__state);
    }

    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPriority(0)]
    static void After(IntelMessage __state, bool __runOriginal) =>
        GameHooks.PrioritySubObjectiveShown.RunAfter(__state, __runOriginal);

    [HarmonyLib.HarmonyFinalizer]
    [HarmonyLib.HarmonyPriority(0)]
    static Exception Faulted(Exception __exception, IntelMessage __state)
    {
        if (__exception != null)
            GameHooks.PrioritySubObjectiveShown.RunFaulted(__state, __exception);
        return __exception;
    }
}
