// Stand-in for the game's EAB_MovingEnemyTentacleMultiple, written from ForgeCore's callers.
using Agents;
using UnityEngine;

public class EAB_MovingEnemyTentacleMultiple : EnemyAbility
{
    public EAB_MovingEnemyTentacleMultiple(nint pointer) : base(pointer)
    {
    }

    public EAB_MovingEnemyTentacleMultiple() : base(0)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Attack(int index, Agent target, int seed)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Attack(int index, Vector3 target, int seed)
    {
    }
}
