/*
 * Turns calls to six player-damage receive methods (bullet, melee, explosion, tentacle attack,
 * shooter projectile and fall) into a PlayerReceive record. GameHooks.PlayerReceived can inspect
 * that record, cancel the call and follow it to completion. The six methods are patched on both
 * Dam_PlayerDamageLocal and Dam_PlayerDamageBase, twelve targets in all, and each target has a
 * prefix, a postfix and a finalizer. The prefix builds the record through Open and hands it out as
 * Harmony __state, so the postfix and finalizer of the same call receive that same record instead
 * of rebuilding it. Per call the order is Skipped, RunBefore, the original unless cancelled,
 * RunAfter, then RunFaulted only when something threw.
 */
using Agents;
using HarmonyLib;
using GameAsset = UnityEngine.Object;

namespace ForgeCore;

internal static class PlayerReceiveHooks
{
    /// <summary>
    /// Holds the shared prefix body. It converts the packed damage to a float, builds the record,
    /// asks the hook whether to cancel and runs before-handlers. Its bool becomes the prefix
    /// result, so false stops the original receive method. kind and source are stored as given; the
    /// explosion and fall patches pass a default pAgent as source.
    /// </summary>
    private static bool Open(PlayerReceiveKind kind, Dam_PlayerDamageBase receiver, UFloat16 damage, pAgent source, out PlayerReceive call)
    {
        // Stays 0 when reading fails, so handlers then see a zero-damage hit rather than having
        // the call dropped.
        var amount = 0f;
        // The packed UFloat16 is read with the receiver's HealthMax as its argument, so the amount
        // depends on that receiver's maximum health. A failure is reported through
        // Plugin.Logger.ErrorOnce under a fixed key and otherwise ignored, so a bad read does not
        // throw out of the prefix.
        try { amount = damage.Get(receiver.HealthMax); }
        catch (Exception error) { Plugin.Logger.ErrorOnce("core-reading-damage-player-hit-failed", $"Reading the damage of a player hit failed: {error}"); }
        // call is assigned before Skipped or RunBefore can throw, which the out parameter
        // requires. Skipped is read before RunBefore, so before-handlers run even on a call that
        // will be cancelled, and a true Skipped turns into a false return.
        call = new PlayerReceive(kind, receiver, amount, source); var skipped = GameHooks.PlayerReceived.Skipped(call); GameHooks.PlayerReceived.RunBefore(call); return !skipped;
    }
    /// <summary>
    /// Harmony binds data by the original parameter name. out __state makes this prefix the
    /// producer of the record for this single invocation.
    /// </summary>
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveBulletDamage)), HarmonyPrefix, HarmonyPriority(Priority.First)] private static bool LocalBulletBefore(Dam_PlayerDamageLocal __instance, pBulletDamageData data, out PlayerReceive __state) => Open(PlayerReceiveKind.Bullet, __instance, data.damage, data.source, out __state);
    /// <summary>
    /// Only the record is needed here. __runOriginal reports whether the bullet receive actually
    /// ran; it is false when a prefix cancelled it.
    /// </summary>
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveBulletDamage)), HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void LocalBulletAfter(PlayerReceive __state, bool __runOriginal) => GameHooks.PlayerReceived.RunAfter(__state, __runOriginal);
    /// <summary>
    /// Finalizers run whether or not the method threw. Faulted reports only a non-null exception
    /// and always returns it, so the throw still reaches the caller.
    /// </summary>
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveBulletDamage)), HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception LocalBulletFaulted(Exception __exception, PlayerReceive __state) => Faulted(__exception, __state);
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveMeleeDamage)), HarmonyPrefix, HarmonyPriority(Priority.First)] private static bool LocalMeleeBefore(Dam_PlayerDamageLocal __instance, pFullDamageData data, out PlayerReceive __state) => Open(PlayerReceiveKind.Melee, __instance, data.damage, data.source, out __state);
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveMeleeDamage)), HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void LocalMeleeAfter(PlayerReceive __state, bool __runOriginal) => GameHooks.PlayerReceived.RunAfter(__state, __runOriginal);
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveMeleeDamage)), HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception LocalMeleeFaulted(Exception __exception, PlayerReceive __state) => Faulted(__exception, __state);
    /// <summary>
    /// A default pAgent is passed as source, so handlers get no source agent for explosion hits.
    /// </summary>
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveExplosionDamage)), HarmonyPrefix, HarmonyPriority(Priority.First)] private static bool LocalExplosionBefore(Dam_PlayerDamageLocal __instance, pExplosionDamageData data, out PlayerReceive __state) => Open(PlayerReceiveKind.Explosion, __instance, data.damage, default, out __state);
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveExplosionDamage)), HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void LocalExplosionAfter(PlayerReceive __state, bool __runOriginal) => GameHooks.PlayerReceived.RunAfter(__state, __runOriginal);
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveExplosionDamage)), HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception LocalExplosionFaulted(Exception __exception, PlayerReceive __state) => Faulted(__exception, __state);
    /// <summary>
    /// Tentacle attacks and shooter projectiles both arrive as pMediumDamageData, so these two
    /// patch sets differ only in the kind they record.
    /// </summary>
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveTentacleAttackDamage)), HarmonyPrefix, HarmonyPriority(Priority.First)] private static bool LocalTentacleBefore(Dam_PlayerDamageLocal __instance, pMediumDamageData data, out PlayerReceive __state) => Open(PlayerReceiveKind.TentacleAttack, __instance, data.damage, data.source, out __state);
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveTentacleAttackDamage)), HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void LocalTentacleAfter(PlayerReceive __state, bool __runOriginal) => GameHooks.PlayerReceived.RunAfter(__state, __runOriginal);
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveTentacleAttackDamage)), HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception LocalTentacleFaulted(Exception __exception, PlayerReceive __state) => Faulted(__exception, __state);
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveShooterProjectileDamage)), HarmonyPrefix, HarmonyPriority(Priority.First)] private static bool LocalProjectileBefore(Dam_PlayerDamageLocal __instance, pMediumDamageData data, out PlayerReceive __state) => Open(PlayerReceiveKind.ShooterProjectile, __instance, data.damage, data.source, out __state);
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveShooterProjectileDamage)), HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void LocalProjectileAfter(PlayerReceive __state, bool __runOriginal) => GameHooks.PlayerReceived.RunAfter(__state, __runOriginal);
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveShooterProjectileDamage)), HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception LocalProjectileFaulted(Exception __exception, PlayerReceive __state) => Faulted(__exception, __state);
    /// <summary>
    /// Fall damage arrives as pMiniDamageData and, like explosions, records a default source.
    /// </summary>
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveFallDamage)), HarmonyPrefix, HarmonyPriority(Priority.First)] private static bool LocalFallBefore(Dam_PlayerDamageLocal __instance, pMiniDamageData data, out PlayerReceive __state) => Open(PlayerReceiveKind.Fall, __instance, data.damage, default, out __state);
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveFallDamage)), HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void LocalFallAfter(PlayerReceive __state, bool __runOriginal) => GameHooks.PlayerReceived.RunAfter(__state, __runOriginal);
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveFallDamage)), HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception LocalFallFaulted(Exception __exception, PlayerReceive __state) => Faulted(__exception, __state);
    /// <summary>
    /// From here the same six methods are patched again on Dam_PlayerDamageBase. Each patched
    /// method builds its own record for each call through its own __state.
    /// </summary>
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveBulletDamage)), HarmonyPrefix, HarmonyPriority(Priority.First)] private static bool BulletBefore(Dam_PlayerDamageBase __instance, pBulletDamageData data, out PlayerReceive __state) => Open(PlayerReceiveKind.Bullet, __instance, data.damage, data.source, out __state);
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveBulletDamage)), HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void BulletAfter(PlayerReceive __state, bool __runOriginal) => GameHooks.PlayerReceived.RunAfter(__state, __runOriginal);
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveBulletDamage)), HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception BulletFaulted(Exception __exception, PlayerReceive __state) => Faulted(__exception, __state);
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveMeleeDamage)), HarmonyPrefix, HarmonyPriority(Priority.First)] private static bool MeleeBefore(Dam_PlayerDamageBase __instance, pFullDamageData data, out PlayerReceive __state) => Open(PlayerReceiveKind.Melee, __instance, data.damage, data.source, out __state);
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveMeleeDamage)), HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void MeleeAfter(PlayerReceive __state, bool __runOriginal) => GameHooks.PlayerReceived.RunAfter(__state, __runOriginal);
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveMeleeDamage)), HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception MeleeFaulted(Exception __exception, PlayerReceive __state) => Faulted(__exception, __state);
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveExplosionDamage)), HarmonyPrefix, HarmonyPriority(Priority.First)] private static bool ExplosionBefore(Dam_PlayerDamageBase __instance, pExplosionDamageData data, out PlayerReceive __state) => Open(PlayerReceiveKind.Explosion, __instance, data.damage, default, out __state);
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveExplosionDamage)), HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void ExplosionAfter(PlayerReceive __state, bool __runOriginal) => GameHooks.PlayerReceived.RunAfter(__state, __runOriginal);
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveExplosionDamage)), HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception ExplosionFaulted(Exception __exception, PlayerReceive __state) => Faulted(__exception, __state);
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveTentacleAttackDamage)), HarmonyPrefix, HarmonyPriority(Priority.First)] private static bool TentacleBefore(Dam_PlayerDamageBase __instance, pMediumDamageData data, out PlayerReceive __state) => Open(PlayerReceiveKind.TentacleAttack, __instance, data.damage, data.source, out __state);
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveTentacleAttackDamage)), HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void TentacleAfter(PlayerReceive __state, bool __runOriginal) => GameHooks.PlayerReceived.RunAfter(__state, __runOriginal);
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveTentacleAttackDamage)), HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception TentacleFaulted(Exception __exception, PlayerReceive __state) => Faulted(__exception, __state);
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveShooterProjectileDamage)), HarmonyPrefix, HarmonyPriority(Priority.First)] private static bool ProjectileBefore(Dam_PlayerDamageBase __instance, pMediumDamageData data, out PlayerReceive __state) => Open(PlayerReceiveKind.ShooterProjectile, __instance, data.damage, data.source, out __state);
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveShooterProjectileDamage)), HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void ProjectileAfter(PlayerReceive __state, bool __runOriginal) => GameHooks.PlayerReceived.RunAfter(__state, __runOriginal);
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveShooterProjectileDamage)), HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception ProjectileFaulted(Exception __exception, PlayerReceive __state) => Faulted(__exception, __state);
    /// <summary>
    /// Fall and Explosion are the only two of the six that never carry a source agent in either
    /// class.
    /// </summary>
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveFallDamage)), HarmonyPrefix, HarmonyPriority(Priority.First)] private static bool FallBefore(Dam_PlayerDamageBase __instance, pMiniDamageData data, out PlayerReceive __state) => Open(PlayerReceiveKind.Fall, __instance, data.damage, default, out __state);
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveFallDamage)), HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void FallAfter(PlayerReceive __state, bool __runOriginal) => GameHooks.PlayerReceived.RunAfter(__state, __runOriginal);
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveFallDamage)), HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception FallFaulted(Exception __exception, PlayerReceive __state) => Faulted(__exception, __state);
    /// <summary>
    /// Shared by all twelve finalizers. It passes the record the prefix built, together with the
    /// error, to fault handlers, then returns the error so Harmony rethrows it.
    /// </summary>
    private static Exception Faulted(Exception error, PlayerReceive call) { if (error != null) GameHooks.PlayerReceived.RunFaulted(call, error); return error; }
}
