// Stand-in for the game's BulletWeapon, written from ForgeCore's callers.

namespace Gear;

/// <summary>A gun: its clip and reload time.</summary>
public class BulletWeapon : Weapon
{
    public BulletWeapon(nint pointer) : base(pointer)
    {
    }

    public BulletWeapon() : base(0)
    {
    }

    public int CurrentClip { get; set; }

    public GameData.ArchetypeDataBlock ArchetypeData { get; set; }

    /// <summary>Seconds a reload takes (its getter is patched by the reload leases).</summary>
    public new float ReloadTime
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => base.ReloadTime;
    }

    public void SetCurrentClip(int clip) => CurrentClip = clip;

    public int GetCurrentClip() => CurrentClip;

    /// <summary>Applies a bullet's hit to the damage receiver its ray struck.</summary>
    public static bool BulletHit(WeaponHitData weaponRayData, bool doDamage, float additionalDis, uint damageSearchID, bool allowDirectionalBonus)
    {
        var receiver = weaponRayData.rayHit.collider?.GetComponentInParent<IDamageable>();
        if (receiver == null) return false;
        if (doDamage)
        {
            var hit = weaponRayData.rayHit;
            var dam = receiver as Dam_SyncedDamageBase ?? receiver.GetBaseDamagable() as Dam_SyncedDamageBase;
            dam?.BulletDamage(weaponRayData.damage, weaponRayData.owner, hit.point, weaponRayData.fireDir, hit.normal, allowDirectionalBonus, weaponRayData.staggerMulti, weaponRayData.precisionMulti, weaponRayData.gearCategoryId);
        }

        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void Fire()
    {
        if (CurrentClip > 0) CurrentClip--;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void OnWield()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void OnUnWield()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetMagazineVisibile(bool value)
    {
    }

    public int ClipSize { get; set; }

    public static Il2CppSystem.Object s_tracerPool;
}
