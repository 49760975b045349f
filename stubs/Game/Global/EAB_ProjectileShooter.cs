// Stand-in for the game's EAB_ProjectileShooter, written from ForgeCore's callers.

public class EAB_ProjectileShooter : EnemyAbility
{
    public EAB_ProjectileShooter(nint pointer) : base(pointer)
    {
    }

    public EAB_ProjectileShooter() : base(0)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void FireBurst()
    {
    }
}
