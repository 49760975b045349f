// Stand-in for the game's Dam_EnemyDamageLimb_Custom, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

/// <summary>A custom enemy limb.</summary>
public class Dam_EnemyDamageLimb_Custom : Dam_EnemyDamageLimb
{
    public Dam_EnemyDamageLimb_Custom(nint pointer) : base(pointer) { }
    public Dam_EnemyDamageLimb_Custom() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DestroyLimb(UnityEngine.Vector3 impactDirection) => IsDestroyed = true;

    public UnityEngine.GameObject m_effectOnDestroy;
}
