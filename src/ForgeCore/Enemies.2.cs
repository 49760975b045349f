/*
 * Attaches Harmony patches to six game methods and forwards each call to the matching GameHooks
 * field: EnemyAgent's Setup, OnDead, OnDeSpawn and OnDestroy, EnemyAI's ModeChange, and
 * EnemySync's OnSpawn. Every patch class follows the same three-step pattern. A prefix calls
 * RunBefore, a postfix calls RunAfter with Harmony's __runOriginal flag, and a finalizer calls
 * RunFaulted only when something in the patched call threw. The instance, plus spawnData for
 * OnSpawn, is the only data passed along. A reported exception is handed back to Harmony
 * unchanged, so it still propagates.
 */
namespace ForgeCore;

using Enemies;
using HarmonyLib;

/// <summary>
/// nameof ties the target to EnemyAgent.Setup at compile time, so renaming that method breaks the
/// build rather than silently detaching the patch.
/// </summary>
[HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.Setup))]
internal static class EnemySetupHook
{
    /// <summary>
    /// Priority.First runs this prefix ahead of other prefixes, so RunBefore sees the agent before
    /// other patches act on it; being void, this prefix never skips the original.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(EnemyAgent __instance)
        => GameHooks.EnemySetup.RunBefore(__instance);

    /// <summary>
    /// Priority.Last runs this postfix after the other postfixes. Harmony fills __runOriginal,
    /// which is false when some prefix skipped Setup, so RunAfter can tell a real call from a
    /// skipped one.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(EnemyAgent __instance, bool __runOriginal)
        => GameHooks.EnemySetup.RunAfter(__instance, __runOriginal);

    /// <summary>
    /// Harmony runs a finalizer whether or not anything threw, and __exception is null on success.
    /// Returning that value unchanged rethrows any error, so listeners are told and the caller
    /// still sees the failure; returning null would swallow it.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, EnemyAgent __instance)
    {
        if (__exception != null) GameHooks.EnemySetup.RunFaulted(__instance, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.OnDead))]
internal static class EnemyDeadHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(EnemyAgent __instance)
        => GameHooks.EnemyDead.RunBefore(__instance);

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(EnemyAgent __instance, bool __runOriginal)
        => GameHooks.EnemyDead.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, EnemyAgent __instance)
    {
        // The null check keeps RunFaulted to calls that actually failed, since the finalizer also
        // runs after every successful OnDead.
        if (__exception != null) GameHooks.EnemyDead.RunFaulted(__instance, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.OnDeSpawn))]
internal static class EnemyDespawnedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(EnemyAgent __instance)
        => GameHooks.EnemyDespawned.RunBefore(__instance);

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(EnemyAgent __instance, bool __runOriginal)
        => GameHooks.EnemyDespawned.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, EnemyAgent __instance)
    {
        if (__exception != null) GameHooks.EnemyDespawned.RunFaulted(__instance, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.OnDestroy))]
internal static class EnemyDestroyedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(EnemyAgent __instance)
        => GameHooks.EnemyDestroyed.RunBefore(__instance);

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(EnemyAgent __instance, bool __runOriginal)
        => GameHooks.EnemyDestroyed.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, EnemyAgent __instance)
    {
        if (__exception != null) GameHooks.EnemyDestroyed.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>
/// ModeChange lives on EnemyAI rather than EnemyAgent, so this class forwards the EnemyAI instance
/// and its GameHooks field is typed on EnemyAI.
/// </summary>
[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.ModeChange))]
internal static class EnemyModeChangedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(EnemyAI __instance)
        => GameHooks.EnemyModeChanged.RunBefore(__instance);

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(EnemyAI __instance, bool __runOriginal)
        => GameHooks.EnemyModeChanged.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, EnemyAI __instance)
    {
        if (__exception != null) GameHooks.EnemyModeChanged.RunFaulted(__instance, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(EnemySync), nameof(EnemySync.OnSpawn))]
internal static class EnemySyncSpawnedHook
{
    /// <summary>
    /// Harmony injects spawnData by matching the name of OnSpawn's own parameter, so renaming it
    /// here breaks the argument binding. It is packed with the instance into a value tuple whose
    /// element order must match the field's type argument.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(EnemySync __instance, pEnemySpawnData spawnData)
        => GameHooks.EnemySyncSpawned.RunBefore((__instance, spawnData));

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(EnemySync __instance, pEnemySpawnData spawnData, bool __runOriginal)
        => GameHooks.EnemySyncSpawned.RunAfter((__instance, spawnData), __runOriginal);

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, EnemySync __instance, pEnemySpawnData spawnData)
    {
        // The tuple is rebuilt in each of the three methods from the same two arguments, so
        // RunBefore, RunAfter and RunFaulted all receive the same shape of payload.
        if (__exception != null) GameHooks.EnemySyncSpawned.RunFaulted((__instance, spawnData), __exception);
        return __exception;
    }
}
