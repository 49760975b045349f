// Stand-in for the game's Dam_SyncedDamageBase, written from ForgeCore's callers.
using Agents;
using UnityEngine;

/// <summary>A damage receiver with synced health: each kind of damage lowers Health, not below 0.</summary>
public abstract class Dam_SyncedDamageBase : IDamageable
{
    public Dam_SyncedDamageBase(nint pointer) : base(pointer)
    {
    }

    public Dam_SyncedDamageBase() : base(0)
    {
    }

    public float Health { get; set; } = 100f;

    public float HealthMax { get; set; } = 100f;

    public override IDamageable GetBaseDamagable() => this;

    /// <summary>Where every kind of damage lands.</summary>
    protected virtual void TakeDamage(float dam, Agent sourceAgent)
    {
        Health = System.Math.Max(0f, Health - dam);
    }

    public virtual void FireDamage(float dam, Agent sourceAgent) => TakeDamage(dam, sourceAgent);

    public virtual void PushDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction) => TakeDamage(dam, sourceAgent);

    public virtual void ExplosionDamage(float dam, Vector3 position, Vector3 force, uint gearCategoryId = 0u) => TakeDamage(dam, null);

    public virtual void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal, bool allowDirectionalBonus, float staggerMulti, float precisionMulti, uint gearCategoryId = 0u)
        => TakeDamage(dam, sourceAgent);

    public virtual void MeleeDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, float staggerMulti, float precisionMulti, float environmentMulti, float backstabberMulti, float sleeperMulti, bool skipLimbDestruction, DamageNoiseLevel damageNoiseLevel, uint gearCategoryId = 0u)
        => TakeDamage(dam, sourceAgent);
}
