// Stand-in for the game's ES_EnemyAttackBase, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Enemies;

/// <summary>An enemy's attack state.</summary>
public class ES_EnemyAttackBase : Il2CppSystem.Object
{
    public ES_EnemyAttackBase(nint pointer) : base(pointer) { }
    public ES_EnemyAttackBase() : base(0) { }

    /// <summary>Where the last attack aimed, and its animation; set when an attack starts.</summary>
    public Vector3 AttackTargetPosition;
    public int AnimIndex;
    public bool Attacking;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoStartAttack(Vector3 attackTargetPosition, int animIndex)
    {
        AttackTargetPosition = attackTargetPosition;
        AnimIndex = animIndex;
        Attacking = true;
    }

    /// <summary>The attack the master started last.</summary>
    public pES_EnemyAttackData StartData;

    public void RecieveAttackStart(pES_EnemyAttackData data)
    {
        StartData = data;
        Attacking = true;
    }
}
