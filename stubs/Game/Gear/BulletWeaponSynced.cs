// Stand-in for the game's BulletWeaponSynced, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Gear;

/// <summary>Another player's gun, as this machine shows it.</summary>
public class BulletWeaponSynced : BulletWeapon
{
    public BulletWeaponSynced(nint pointer) : base(pointer) { }
    public BulletWeaponSynced() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Fire()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnGearSpawnComplete() => m_gearSpawnComplete = true;
}
