// Stand-in for the game's ES_EnemyAttackBase, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Enemies;

/// <summary>An enemy's attack state.</summary>
public class ES_EnemyAttackBase : Il2CppSystem.Object
{
    public ES_EnemyAttackBase(nint pointer) : base(pointer) { }
    public ES_EnemyAttackBase() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoStartAttack(Vector3 attackTargetPosition, int animIndex)
    {
    }

    public void RecieveAttackStart(pES_EnemyAttackData data)
    {
    }
}
