/*
 * Brackets several enemy, noise and player-IK game methods with Harmony patches that forward each
 * call to a matching GameHooks channel. Each hook class has three ends. A prefix calls RunBefore,
 * and a postfix calls RunAfter together with Harmony's __runOriginal flag. A finalizer calls
 * RunFaulted only when the original threw. Methods with several parameters pack them into one
 * tuple, so all three ends hand their channel the same shape of value. The priorities place this
 * bracket outside other patches: its prefix runs before other prefixes, and its postfix and
 * finalizer run after other postfixes and finalizers.
 */
using System;
using HarmonyLib;
using Player;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// The class attribute names the target, so every method below attaches to NoiseManager.MakeNoise.
/// Harmony binds parameters to the original's by name, which is why noiseData must keep that
/// spelling.
/// </summary>
[HarmonyPatch(typeof(NoiseManager), nameof(NoiseManager.MakeNoise))]
internal static class NoiseMadeHook
{
    /// <summary>
    /// First priority makes this the earliest prefix, so RunBefore sees the argument before any
    /// other prefix can change it or skip the call.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(NM_NoiseData noiseData) => GameHooks.NoiseMade.RunBefore(noiseData);

    /// <summary>
    /// __runOriginal is false when some prefix skipped the original, so handlers can tell a real
    /// call from a suppressed one.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(NM_NoiseData noiseData, bool __runOriginal) =>
        GameHooks.NoiseMade.RunAfter(noiseData, __runOriginal);

    /// <summary>
    /// The finalizer runs whether or not the original threw, and __exception is null on a normal
    /// return. Returning it unchanged rethrows it, so reporting a fault never swallows it.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, NM_NoiseData noiseData)
    {
        if (__exception is not null)
            GameHooks.NoiseMade.RunFaulted(noiseData, __exception);
        return __exception;
    }
}

/// <summary>
/// The channel receives only the state instance, so the value is identical at all three ends.
/// </summary>
[HarmonyPatch(typeof(Enemies.ES_ScoutScream), nameof(Enemies.ES_ScoutScream.ActivateState))]
internal static class ScoutScreamActivatedHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(Enemies.ES_ScoutScream __instance) =>
        GameHooks.ScoutScreamActivated.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(Enemies.ES_ScoutScream __instance, bool __runOriginal) =>
        GameHooks.ScoutScreamActivated.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, Enemies.ES_ScoutScream __instance)
    {
        if (__exception is not null)
            GameHooks.ScoutScreamActivated.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>
/// The same detection-state instance is handed to RunBefore, RunAfter and RunFaulted.
/// </summary>
[HarmonyPatch(typeof(ES_ScoutDetection), nameof(ES_ScoutDetection.CommonEnter))]
internal static class ScoutDetectionEnteredHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(ES_ScoutDetection __instance) =>
        GameHooks.ScoutDetectionEntered.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(ES_ScoutDetection __instance, bool __runOriginal) =>
        GameHooks.ScoutDetectionEntered.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, ES_ScoutDetection __instance)
    {
        if (__exception is not null)
            GameHooks.ScoutDetectionEntered.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>
/// The receiver and the explosion data are packed into one tuple at each end, so the channel takes
/// a single value.
/// </summary>
[HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ReceiveExplosionDamage))]
internal static class EnemyExplosionReceivedHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(Dam_EnemyDamageBase __instance, pExplosionDamageData data) =>
        GameHooks.EnemyExplosionReceived.RunBefore((__instance, data));

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(Dam_EnemyDamageBase __instance, pExplosionDamageData data, bool __runOriginal) =>
        GameHooks.EnemyExplosionReceived.RunAfter((__instance, data), __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, Dam_EnemyDamageBase __instance,
        pExplosionDamageData data)
    {
        if (__exception is not null)
            GameHooks.EnemyExplosionReceived.RunFaulted((__instance, data), __exception);
        return __exception;
    }
}

/// <summary>
/// The instance, target position and animation index form a three-field tuple, built in the same
/// order at all three ends.
/// </summary>
[HarmonyPatch(typeof(Enemies.ES_EnemyAttackBase), nameof(Enemies.ES_EnemyAttackBase.DoStartAttack))]
internal static class EnemyAttackStartedHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(Enemies.ES_EnemyAttackBase __instance, Vector3 attackTargetPosition, int animIndex) =>
        GameHooks.EnemyAttackStarted.RunBefore((__instance, attackTargetPosition, animIndex));

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(Enemies.ES_EnemyAttackBase __instance, Vector3 attackTargetPosition,
        int animIndex, bool __runOriginal) =>
        GameHooks.EnemyAttackStarted.RunAfter((__instance, attackTargetPosition, animIndex), __runOriginal);

    /// <summary>
    /// The exception comes first, then the same arguments the prefix took, so the fault report
    /// carries the same tuple as the other two ends.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, Enemies.ES_EnemyAttackBase __instance,
        Vector3 attackTargetPosition, int animIndex)
    {
        if (__exception is not null)
            GameHooks.EnemyAttackStarted.RunFaulted((__instance, attackTargetPosition, animIndex), __exception);
        return __exception;
    }
}

/// <summary>
/// Same bracket shape, feeding EnemyHitreacted with the hit-react state instance.
/// </summary>
[HarmonyPatch(typeof(ES_Hitreact), nameof(ES_Hitreact.DoHitReact))]
internal static class EnemyHitreactedHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(ES_Hitreact __instance) => GameHooks.EnemyHitreacted.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(ES_Hitreact __instance, bool __runOriginal) =>
        GameHooks.EnemyHitreacted.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, ES_Hitreact __instance)
    {
        if (__exception is not null)
            GameHooks.EnemyHitreacted.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>
/// The host's activation and the client's receipt of a scream are separate methods, so each gets its own hook class and its own bracket.
/// </summary>
internal static class EnemyScreamStartedHook
{
    /// <summary>
    /// There is no class-level attribute, so each method names its own target. The empty Type array
    /// picks the ActivateState overload that takes no parameters.
    /// </summary>
    [HarmonyPatch(typeof(Enemies.ES_Scream), nameof(Enemies.ES_Scream.ActivateState), new Type[] { })]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void HostBefore(Enemies.ES_Scream __instance) => GameHooks.EnemyScreamStarted.RunBefore(__instance);

    [HarmonyPatch(typeof(Enemies.ES_Scream), nameof(Enemies.ES_Scream.ActivateState), new Type[] { })]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void HostAfter(Enemies.ES_Scream __instance, bool __runOriginal) =>
        GameHooks.EnemyScreamStarted.RunAfter(__instance, __runOriginal);

    /// <summary>
    /// This finalizer reports only to EnemyScreamStarted. A fault in OnStateShouldBeActivated goes
    /// to EnemyScreamedHook's finalizer instead.
    /// </summary>
    [HarmonyPatch(typeof(Enemies.ES_Scream), nameof(Enemies.ES_Scream.ActivateState), new Type[] { })]
    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? HostFaulted(Exception? __exception, Enemies.ES_Scream __instance)
    {
        if (__exception is not null)
            GameHooks.EnemyScreamStarted.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>
/// Unlike the host bracket, no parameter types are given here, so the target is looked up by method
/// name alone.
/// </summary>
internal static class EnemyScreamedHook
{
    [HarmonyPatch(typeof(Enemies.ES_Scream), nameof(Enemies.ES_Scream.OnStateShouldBeActivated))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void ClientBefore(Enemies.ES_Scream __instance) => GameHooks.EnemyScreamed.RunBefore(__instance);

    [HarmonyPatch(typeof(Enemies.ES_Scream), nameof(Enemies.ES_Scream.OnStateShouldBeActivated))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void ClientAfter(Enemies.ES_Scream __instance, bool __runOriginal) =>
        GameHooks.EnemyScreamed.RunAfter(__instance, __runOriginal);

    [HarmonyPatch(typeof(Enemies.ES_Scream), nameof(Enemies.ES_Scream.OnStateShouldBeActivated))]
    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? ClientFaulted(Exception? __exception, Enemies.ES_Scream __instance)
    {
        if (__exception is not null)
            GameHooks.EnemyScreamed.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>
/// IK updates are bracketed the same way, feeding the SyncIkSolved channel with the PlayerSyncIK
/// instance.
/// </summary>
[HarmonyPatch(typeof(PlayerSyncIK), nameof(PlayerSyncIK.UpdateIK))]
internal static class SyncIkSolvedHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(PlayerSyncIK __instance) => GameHooks.SyncIkSolved.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(PlayerSyncIK __instance, bool __runOriginal) =>
        GameHooks.SyncIkSolved.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, PlayerSyncIK __instance)
    {
        if (__exception is not null)
            GameHooks.SyncIkSolved.RunFaulted(__instance, __exception);
        return __exception;
    }
}
