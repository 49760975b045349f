// Stand-in for the game's Dam_EnemyDamageLimb, written from ForgeCore's callers.
using Agents;
using UnityEngine;

/// <summary>One limb of an enemy: hits on it go to the enemy's damage base.</summary>
public class Dam_EnemyDamageLimb : IDamageable
{
    public Dam_EnemyDamageLimb(nint pointer) : base(pointer)
    {
    }

    public Dam_EnemyDamageLimb() : base(0)
    {
    }

    public Dam_EnemyDamageBase m_base;

    public bool IsDestroyed { get; set; }

    public override Agent GetBaseAgent() => m_base?.Owner;

    public override IDamageable GetBaseDamagable() => m_base;

    public void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal, bool allowDirectionalBonus, float staggerMulti, float precisionMulti, uint gearCategoryId)
        => m_base?.BulletDamage(dam, sourceAgent, position, direction, normal, allowDirectionalBonus, staggerMulti, precisionMulti, gearCategoryId);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void DestroyLimb(UnityEngine.Vector3 impactDirection) => IsDestroyed = true;

    /// <summary>A hit indicator on this limb; one shown as a kill marks the enemy's death indicator shown.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ShowHitIndicator(bool hitWeakspot, bool willDie, Vector3 position, bool hitArmor)
    {
        if (willDie && m_base != null) m_base.DeathIndicatorShown = true;
    }
}
