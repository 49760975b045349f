// Stand-in for the game's EAB_MovingEnemeyTentacle, written from ForgeCore's callers.

public class EAB_MovingEnemeyTentacle : EnemyAbility
{
    public EAB_MovingEnemeyTentacle(nint pointer) : base(pointer)
    {
    }

    public EAB_MovingEnemeyTentacle() : base(0)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Attack(Agents.Agent target)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Attack(UnityEngine.Vector3 target)
    {
    }
}
