// Stand-in for the game's Dam_PlayerDamageBase, written from ForgeCore's callers.
using Agents;
using UnityEngine;

/// <summary>A player's damage receiver: every hit comes in through OnIncomingDamage.</summary>
public class Dam_PlayerDamageBase : Dam_SyncedDamageBase
{
    public Dam_PlayerDamageBase(nint pointer) : base(pointer)
    {
    }

    public Dam_PlayerDamageBase() : base(0)
    {
    }

    public Player.PlayerAgent Owner { get; set; }

    /// <summary>0 to 1.</summary>
    public float Infection { get; set; }

    public override Agent GetBaseAgent() => Owner;

    protected override void TakeDamage(float dam, Agent sourceAgent) => OnIncomingDamage(dam, dam, sourceAgent);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual bool OnIncomingDamage(float damage, float originalDamage, Agent sourceAgent = null)
    {
        Health = System.Math.Max(0f, Health - damage);
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ModifyInfection(pInfection data, bool sync, bool updatePageMap)
    {
        Infection = System.Math.Clamp(Infection + data.amount, 0f, 1f);
    }

    public void TentacleAttackDamage(float dam, Agent sourceAgent, Vector3 position) => TakeDamage(dam, sourceAgent);

    public void ShooterProjectileDamage(float dam, Vector3 position) => TakeDamage(dam, null);

    public void FallDamage(float dam) => TakeDamage(dam, null);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void ReceiveBulletDamage(pBulletDamageData data) => TakeDamage(data.damage.Get(HealthMax), data.source.TryGet(out var source) ? source : null);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void ReceiveMeleeDamage(pFullDamageData data) => TakeDamage(data.damage.Get(HealthMax), data.source.TryGet(out var source) ? source : null);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void ReceiveExplosionDamage(pExplosionDamageData data) => TakeDamage(data.damage.Get(HealthMax), null);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void ReceiveTentacleAttackDamage(pMediumDamageData data) => TakeDamage(data.damage.Get(HealthMax), data.source.TryGet(out var source) ? source : null);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void ReceiveShooterProjectileDamage(pMediumDamageData data) => TakeDamage(data.damage.Get(HealthMax), data.source.TryGet(out var source) ? source : null);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void ReceiveFallDamage(pMiniDamageData data) => TakeDamage(data.damage.Get(HealthMax), null);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ReceiveSetHealth(pSetHealthData data) => Health = data.health.Get(HealthMax);
}
