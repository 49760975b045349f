// Stand-in for the game's EnemyLocomotion, written from ForgeCore's callers.

namespace Enemies;

/// <summary>An enemy's state machine: the current state and the state objects. The animator hashes are
/// fixed stand-in numbers.</summary>
public class EnemyLocomotion : UnityEngine.MonoBehaviour
{
    public EnemyLocomotion(nint pointer) : base(pointer)
    {
    }

    public EnemyLocomotion() : base(0)
    {
    }

    public static int s_hashMoveOnGround = 101;

    public static int s_hashForward = 102;

    public static int s_hashRight = 103;

    public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int> s_hashHibernationWakeups = new(new[] { 104 });

    public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int> s_hashHibernationWakeupTurns = new(new[] { 105 });

    public static int s_hashJumpStart = 106;

    public static int s_hashClimbLadder = 107;

    public ES_StateEnum CurrentStateEnum { get; set; }

    public ES_Hibernate Hibernate { get; set; }

    public ES_Hitreact Hitreact { get; set; }

    public ES_Scream Scream { get; set; }

    public ES_ScoutDetection ScoutDetection { get; set; }

    public ES_EnemyAttackBase StrikerAttack { get; set; }

    public ES_EnemyAttackBase TankAttack { get; set; }

    public ES_EnemyAttackBase TankMultiTargetAttack { get; set; }

    public ES_EnemyAttackBase ShooterAttack { get; set; }

    public void ChangeState(ES_StateEnum state) => CurrentStateEnum = state;
}
