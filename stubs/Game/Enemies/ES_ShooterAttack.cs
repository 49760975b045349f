// Stand-in for the game's ES_ShooterAttack, written from ForgeCore's callers.

namespace Enemies;

/// <summary>A shooter's projectile attack state.</summary>
public class ES_ShooterAttack : ES_EnemyAttackBase
{
    public ES_ShooterAttack(nint pointer) : base(pointer) { }
    public ES_ShooterAttack() : base(0) { }

    public EAB_ProjectileShooter m_projectileAbility;
}
