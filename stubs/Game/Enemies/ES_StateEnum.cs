// Stand-in for the game's ES_StateEnum, written from ForgeCore's callers.

namespace Enemies;

/// <summary>An enemy's locomotion states; Hibernate 14, HibernateWakeUp 15 and StuckInGlue 17 as ForgeCore spells them out.</summary>
public enum ES_StateEnum
{
    None = 0,
    Locomotion = 1,
    PathMove = 2,
    ClimbLadder = 3,
    Jump = 4,
    JumpDissolve = 5,
    Hitreact = 6,
    Scream = 7,
    CrowdStrikerAttack = 8,
    CrowdShooterAttack = 9,
    BossTankAttack = 10,
    BossTankMultiTargetAttack = 11,
    Stunned = 12,
    Hibernate = 14,
    HibernateWakeUp = 15,
    StuckInGlue = 17,
}
