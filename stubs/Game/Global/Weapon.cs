// Stand-in for the game's Weapon, written from ForgeCore's callers.
using UnityEngine;

/// <summary>A held weapon.</summary>
public class Weapon : ItemEquippable
{
    public Weapon(nint pointer) : base(pointer)
    {
    }

    public Weapon() : base(0)
    {
    }

    /// <summary>One shot's hit: who fired, from where, and what the ray struck.</summary>
    public class WeaponHitData : Il2CppSystem.Object
    {
        public WeaponHitData(nint pointer) : base(pointer)
        {
        }

        public WeaponHitData() : base(0)
        {
        }

        public Player.PlayerAgent owner;

        public Vector3 fireAtPos;

        public Vector3 fireDir;

        public bool hasFireDir;

        public float angOffsetX;

        public float angOffsetY;

        public float randomSpread;

        public float maxRayDist;

        public float damage;

        public float staggerMulti;

        public float precisionMulti;

        public Vector2 damageFalloff;

        public GameObject vfxBulletHit;

        public uint gearCategoryId;

        public RaycastHit rayHit;
    }

    /// <summary>Casts the weapon's ray from <paramref name="originPos"/> along the hit data's direction; the hit lands in the data.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool CastWeaponRay(Transform alignTransform, ref WeaponHitData weaponRayData, Vector3 originPos, int altRayCastMask)
        => Physics.Raycast(originPos, weaponRayData.fireDir, out weaponRayData.rayHit, weaponRayData.maxRayDist, altRayCastMask);

    /// <summary>Casts the weapon's ray from its align transform.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool CastWeaponRay(Transform alignTransform, ref WeaponHitData weaponRayData, int altRayCastMask)
        => Physics.Raycast(alignTransform.position, weaponRayData.fireDir, out weaponRayData.rayHit, weaponRayData.maxRayDist, altRayCastMask);

    public UnityEngine.ParticleSystem m_muzzleFlash;
}
