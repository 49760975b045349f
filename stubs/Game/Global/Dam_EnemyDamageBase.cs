// Stand-in for the game's Dam_EnemyDamageBase, written from ForgeCore's callers.
using Agents;
using Enemies;
using UnityEngine;

/// <summary>
/// An enemy's damage receiver. Every hit goes through ProcessReceivedDamage, which lowers Health and
/// kills the owner at 0 unless the enemy is immortal.
/// </summary>
public class Dam_EnemyDamageBase : Dam_SyncedDamageBase
{
    public Dam_EnemyDamageBase(nint pointer) : base(pointer)
    {
    }

    public Dam_EnemyDamageBase() : base(0)
    {
    }

    public EnemyAgent Owner { get; set; }

    public float DamageMax { get; set; } = 100f;

    public bool IsImortal { get; set; }

    public Dam_EnemyDamageLimb[] DamageLimbs { get; set; } = System.Array.Empty<Dam_EnemyDamageLimb>();

    public override Agent GetBaseAgent() => Owner;

    protected override void TakeDamage(float dam, Agent sourceAgent)
        => ProcessReceivedDamage(dam, sourceAgent, transform.position, Vector3.forward, default(ES_HitreactType), false, -1, 1f, DamageNoiseLevel.Normal, 0u);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool ProcessReceivedDamage(float damage, Agent damageSource, Vector3 position, Vector3 direction, ES_HitreactType hitreact, bool tryForceHitreact, int limbID, float staggerDamageMulti, DamageNoiseLevel damageNoiseLevel, uint gearCategoryId)
    {
        if (IsImortal || Owner == null || !Owner.Alive) return false;
        Health = System.Math.Max(0f, Health - damage);
        if (Health <= 0f) Owner.OnDead();
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal, bool allowDirectionalBonus, int limbID, float staggerMulti, float precisionMulti, uint gearCategoryId)
        => ProcessReceivedDamage(dam, sourceAgent, position, direction, default(ES_HitreactType), false, limbID, staggerMulti, DamageNoiseLevel.Normal, gearCategoryId);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void MeleeDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, float staggerMulti, float precisionMulti, float environmentMulti, float backstabberMulti, float sleeperMulti, bool skipLimbDestruction, DamageNoiseLevel damageNoiseLevel, uint gearCategoryId = 0u)
        => ProcessReceivedDamage(dam, sourceAgent, position, direction, default(ES_HitreactType), false, -1, staggerMulti, damageNoiseLevel, gearCategoryId);

    public void ExplosionDamage(float dam, Vector3 position, Vector3 force, int limbID, uint gearCategoryId)
        => ProcessReceivedDamage(dam, null, position, force, default(ES_HitreactType), false, limbID, 1f, DamageNoiseLevel.Normal, gearCategoryId);

    public void SendExplosionForce(Vector3 origin, float magnitude)
    {
    }

    public void InstantDead(bool useHitreact)
    {
        Health = 0f;
        Owner?.OnDead();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ReceiveBulletDamage(pBulletDamageData data)
        => ProcessReceivedDamage(data.damage.Get(HealthMax), data.source.TryGet(out var source) ? source : null, data.position, data.direction, default(ES_HitreactType), false, data.limbID, 1f, DamageNoiseLevel.Normal, data.gearCategoryId);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ReceiveMeleeDamage(pFullDamageData data)
        => ProcessReceivedDamage(data.damage.Get(HealthMax), data.source.TryGet(out var source) ? source : null, data.position, data.direction, default(ES_HitreactType), false, data.limbID, 1f, DamageNoiseLevel.Normal, data.gearCategoryId);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ReceiveExplosionDamage(pExplosionDamageData data)
        => ProcessReceivedDamage(data.damage.Get(HealthMax), null, data.position, Vector3.up, default(ES_HitreactType), false, -1, 1f, DamageNoiseLevel.Normal, 0u);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ReceiveSetHealth(pSetHealthData data) => Health = data.health.Get(HealthMax);

    /// <summary>The health maximum's backing field, as the interop exposes it.</summary>
    public float _HealthMax_k__BackingField { get => HealthMax; set => HealthMax = value; }
    public bool DeathIndicatorShown { get; set; }
}
