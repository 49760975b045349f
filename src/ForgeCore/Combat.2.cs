/*
 * Immutable record structs carry hit data: recorded hits with health, predicted hits keyed by a
 * long, and corrections as damage and kill deltas.
 */
using UnityEngine;

namespace ForgeCore
{
    /// <summary>
    /// Trailing members default to zero or false when callers omit them.
    /// </summary>
    internal readonly record struct OwnHit(Dam_EnemyDamageBase Enemy, float Damage, float Health, float HealthMax, bool Killed, uint EnemyType, long Key = 0, float DamageDelta = 0, int KillDelta = 0, bool ShowKill = false, int Unmatched = 0);

    public readonly record struct OwnHitPrediction(float Damage, bool Kill, uint EnemyType, bool Confirmable);

    public readonly record struct OwnHitCorrection(float DamageDelta, int KillDelta, bool ShowKill, uint EnemyType, bool ShowHit = false);

    /// <summary>
    /// Before holds a value taken prior to the predicted hit.
    /// </summary>
    internal readonly record struct OwnPrediction(Dam_EnemyDamageBase Enemy, long Key, Vector3 Position, float Damage, float Before, bool Kill, uint EnemyType, bool Confirmable);

    internal readonly record struct OwnCorrection(long Key, float DamageDelta, int KillDelta);
}
