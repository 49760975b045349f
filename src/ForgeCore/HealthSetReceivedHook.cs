/*
 * Reports ReceiveSetHealth on both the player and the enemy damage components to
 * GameHooks.HealthSetReceived. The patch targets sit on each method rather than on the class, so
 * this one class carries two separate prefix, postfix and finalizer sets, one for each patched
 * type. Both finalizers go through one shared helper whose receiver is typed as
 * Dam_SyncedDamageBase, and both component types are passed to it as that type.
 */
using HarmonyLib;
using GameAsset = UnityEngine.Object;

namespace ForgeCore;

internal static class HealthSetReceivedHook
{
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveSetHealth)), HarmonyPrefix, HarmonyPriority(Priority.First)] private static void PlayerBefore(Dam_PlayerDamageBase __instance) => GameHooks.HealthSetReceived.RunBefore(__instance);
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveSetHealth)), HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void PlayerAfter(Dam_PlayerDamageBase __instance, bool __runOriginal) => GameHooks.HealthSetReceived.RunAfter(__instance, __runOriginal);
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveSetHealth)), HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception PlayerFaulted(Exception __exception, Dam_PlayerDamageBase __instance) => Faulted(__exception, __instance);
    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ReceiveSetHealth)), HarmonyPrefix, HarmonyPriority(Priority.First)] private static void EnemyBefore(Dam_EnemyDamageBase __instance) => GameHooks.HealthSetReceived.RunBefore(__instance);
    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ReceiveSetHealth)), HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void EnemyAfter(Dam_EnemyDamageBase __instance, bool __runOriginal) => GameHooks.HealthSetReceived.RunAfter(__instance, __runOriginal);
    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ReceiveSetHealth)), HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception EnemyFaulted(Exception __exception, Dam_EnemyDamageBase __instance) => Faulted(__exception, __instance);
    /// <summary>
    /// Harmony runs this on every completion. error is null when the original returned normally, so
    /// fault handlers see only real throws. Returning the same error rethrows it rather than
    /// swallowing it.
    /// </summary>
    private static Exception Faulted(Exception error, Dam_SyncedDamageBase receiver) { if (error != null) GameHooks.HealthSetReceived.RunFaulted(receiver, error); return error; }
}
