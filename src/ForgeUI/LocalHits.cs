/*
 * The local player's own hits are fed to `EnemyHealthBars` and `HitFeedbacks` from three
 * `ForgeCore` streams: predictions, confirmed hits and corrections. Predictions record position
 * and enemy per enemy key in `Hits`, so later confirmations and corrections can place feedback and
 * restore a bar. The last prediction's enemy, frame and lethality are also kept for a Harmony
 * patch on `ShowHitIndicator`, which acts only within that same frame; the patch also stamps
 * weak-spot frames into `Hits`. `Ensure` must run before anything is heard, and `LevelEnded`
 * resets the shared state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// Tells the boards about YOUR hits the instant they land rather than when the host confirms them — the confirmed
/// hit arrives a round trip later. The confirmation still arrives and settles the true value, so a shot that does
/// not stand puts the bar back.
/// </summary>
internal static class LocalHits
{
    private struct Recent
    {
        public Vector3 At;
        public Dam_EnemyDamageBase Enemy;
        /// <summary>
        /// The frame of the latest weak-spot hit on this enemy; `Predicted` marks its hit critical
        /// only if this equals the current frame.
        /// </summary>
        public int CriticalFrame;
    }

    private static readonly Dictionary<long, Recent> Hits = new();
    private static nint _lastEnemy;
    private static bool _lastDead;
    /// <summary>
    /// -1 matches no frame, so the indicator patch stays idle until the next prediction.
    /// </summary>
    private static int _lastFrame = -1;
    private static bool _watching;

    private static bool Wanted => EnemyHealthBars.WantsLocalHits || HitFeedbacks.WantsLocalHits;

    private static int CurrentFrame => Time.frameCount;

    private static void Predicted(ForgeCore.OwnPrediction hit)
    {
        // The last-hit fields are set before the `Wanted` check, so the indicator patch works even
        // when no board wants local hits.
        int frame = CurrentFrame;
        _lastEnemy = hit.Enemy.Pointer;
        _lastFrame = frame;
        // Lethal only on a client for a confirmable hit; Before 30 with Damage 30 leaves 0, which
        // counts.
        _lastDead = hit.Confirmable && !ForgeCore.Session.IsHost && hit.Before - hit.Damage <= 0f;
        if (!Wanted) return;

        // Reading the existing entry keeps a `CriticalFrame` already stamped, so a weak-spot mark
        // from this frame still counts.
        Hits.TryGetValue(hit.Key, out var recent);
        recent.At = hit.Position;
        recent.Enemy = hit.Enemy;
        Hits[hit.Key] = recent;
        if (hit.Confirmable)
            EnemyHealthBars.LocalHit(hit.Enemy, hit.Before, hit.Before - hit.Damage, hit.Enemy.HealthMax);
        HitFeedbacks.LocalHit(hit.Key, hit.Damage, hit.Position, recent.CriticalFrame == frame);
        if (hit.Kill) HitFeedbacks.LocalKill(true, hit.Position);
    }

    private static void Settled(ForgeCore.OwnHit hit)
    {
        if (!Wanted) return;

        bool known = Hits.TryGetValue(hit.Key, out var recent);
        // A confirmed kill forgets the enemy, so later corrections for it find nothing.
        if (hit.Killed) Hits.Remove(hit.Key);

        var enemy = hit.Enemy;
        // The bar moves only for damage not already predicted, and only if the enemy died or is
        // still alive; Health 70 and Damage 30 draw a step from 100 to 70.
        if (hit.Unmatched > 0 && enemy != null && (hit.Killed || enemy.Owner is { Alive: true }))
            EnemyHealthBars.LocalHit(enemy, hit.Health + hit.Damage, hit.Health, hit.HealthMax);

        // When there is no feedback to adjust, unpredicted damage on a known enemy gets fresh
        // feedback at the recorded position.
        if (!HitFeedbacks.Adjust(hit.Key, hit.DamageDelta) && hit.Unmatched > 0 && known)
            HitFeedbacks.LocalHit(hit.Key, hit.DamageDelta, recent.At, false);
        if (hit.ShowKill) HitFeedbacks.LocalKill(known, recent.At);
        // A negative kill delta on a known enemy brings it back through `Lives`.
        if (hit.KillDelta < 0 && known) Lives(hit.Key, recent.Enemy);
    }

    private static void TakenBack(ForgeCore.OwnCorrection change)
    {
        // A key of 0 is ignored.
        if (change.Key == 0L || !Wanted) return;
        HitFeedbacks.Adjust(change.Key, change.DamageDelta);
        if (change.KillDelta < 0 && Hits.TryGetValue(change.Key, out var recent)) Lives(change.Key, recent.Enemy);
    }

    private static void Lives(long key, Dam_EnemyDamageBase enemy)
    {
        // Nothing is restored for an enemy that is gone or no longer alive; otherwise the
        // death-indicator flag is cleared and the bar is reset to current health if that is above
        // 0.
        if (ForgeCore.NativeObjects.Gone(enemy) || enemy.Owner is not { Alive: true }) return;
        enemy.DeathIndicatorShown = false;
        float health = ForgeCore.Combat.EnemyHealth(key, enemy);
        if (health > 0f) EnemyHealthBars.LocalHit(enemy, health, health, enemy.HealthMax);
    }

    /// <summary>
    /// The patch group is ensured on every call, but the listeners are subscribed only once. Each
    /// listener catches and logs its own exceptions, so failures do not propagate into `ForgeCore`.
    /// </summary>
    internal static void Ensure()
    {
        PatchGroups.Ensure(PatchGroup.LocalHits);
        if (_watching) return;
        _watching = true;
        ForgeCore.Combat.HearOwnPredictions(hit =>
        {
            try { Predicted(hit); }
            catch (Exception ex) { Plugin.Error("ui-reading-local-players-hit-failed", $"Reading the local player's hit failed: {ex}"); }
        });
        ForgeCore.Combat.HearOwnHits(hit =>
        {
            try { Settled(hit); }
            catch (Exception ex) { Plugin.Error("ui-reading-local-players-hit-failed", $"Reading the local player's hit failed: {ex}"); }
        });
        ForgeCore.Combat.HearOwnCorrections(change =>
        {
            try { TakenBack(change); }
            catch (Exception ex) { Plugin.Error("ui-reading-local-players-hit-failed", $"Reading the local player's hit failed: {ex}"); }
        });
    }

    internal static void LevelEnded()
    {
        Hits.Clear();
        _lastFrame = -1;
        // The bars are cleared only if they were used.
        if (EnemyHealthBars.Used) EnemyHealthBars.Clear();
        HitFeedbacks.Clear();
    }

    /// <summary>Shows the game's hit indicator as a kill when this frame's predicted hit kills the enemy, and notes
    /// weak-spot hits for the hit feedback.</summary>
    [PatchGroup(PatchGroup.LocalHits)]
    [HarmonyPatch(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.ShowHitIndicator))]
    private static class IndicatorPatch
    {
        private static void Prefix(Dam_EnemyDamageLimb __instance, ref bool __1)
        {
            // Acts only on the same frame as a lethal prediction, and then only for that same
            // enemy, forcing the second argument to true.
            if (!_lastDead || _lastFrame != CurrentFrame) return;
            try
            {
                var enemy = __instance.m_base;
                if (enemy != null && enemy.Pointer == _lastEnemy) __1 = true;
            }
            catch (Exception ex) { Plugin.Error("ui-reading-local-players-weak-spot-hit", $"Predicting the game's death indicator failed: {ex}"); }
        }

        private static void Postfix(Dam_EnemyDamageLimb __instance, bool __0)
        {
            // A true first argument is taken as a weak-spot hit; it is stamped with the current
            // frame and reported to `HitFeedbacks`.
            if (!__0 || !HitFeedbacks.WantsLocalHits) return;
            try
            {
                var enemy = __instance.m_base;
                if (enemy == null) return;
                long key = ForgeCore.Combat.EnemyKey(enemy);
                Hits.TryGetValue(key, out var shot);
                Hits[key] = shot with { CriticalFrame = CurrentFrame };
                HitFeedbacks.Critical(key);
            }
            catch (Exception ex) { Plugin.Error("ui-reading-local-players-weak-spot-hit", $"Reading the local player's weak-spot hit failed: {ex}"); }
        }
    }
}
