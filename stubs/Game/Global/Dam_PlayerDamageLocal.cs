// Stand-in for the game's Dam_PlayerDamageLocal, written from ForgeCore's callers.
using UnityEngine;

/// <summary>The local player's damage receiver.</summary>
public class Dam_PlayerDamageLocal : Dam_PlayerDamageBase
{
    public Dam_PlayerDamageLocal(nint pointer) : base(pointer)
    {
    }

    public Dam_PlayerDamageLocal() : base(0)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Hitreact(float damage, Vector3 direction)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void ReceiveBulletDamage(pBulletDamageData data) => base.ReceiveBulletDamage(data);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void ReceiveMeleeDamage(pFullDamageData data) => base.ReceiveMeleeDamage(data);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void ReceiveExplosionDamage(pExplosionDamageData data) => base.ReceiveExplosionDamage(data);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void ReceiveTentacleAttackDamage(pMediumDamageData data) => base.ReceiveTentacleAttackDamage(data);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void ReceiveShooterProjectileDamage(pMediumDamageData data) => base.ReceiveShooterProjectileDamage(data);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void ReceiveFallDamage(pMiniDamageData data) => base.ReceiveFallDamage(data);

    /// <summary>The master's word that the local player died.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ReceiveSetDead(pSetDeadData data) => Health = 0f;
}
