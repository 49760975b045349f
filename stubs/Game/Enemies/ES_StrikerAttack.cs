// Stand-in for the game's ES_StrikerAttack, written from ForgeCore's callers.

namespace Enemies;

/// <summary>A striker's tentacle attack state.</summary>
public class ES_StrikerAttack : ES_EnemyAttackBase
{
    public ES_StrikerAttack(nint pointer) : base(pointer) { }
    public ES_StrikerAttack() : base(0) { }

    public EAB_MovingEnemeyTentacle m_tentacleAbility;
}
