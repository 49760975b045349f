// Stand-in for the game's PlayerAmmoStorage, written from ForgeCore's callers.

namespace Player;

/// <summary>A player's ammunition: the reserves and the clips of the weapon slots.</summary>
public class PlayerAmmoStorage : Il2CppSystem.Object
{
    public PlayerAmmoStorage(nint pointer) : base(pointer)
    {
    }

    public PlayerAmmoStorage() : base(0)
    {
    }

    public InventorySlotAmmo StandardAmmo { get; set; } = new();

    public InventorySlotAmmo SpecialAmmo { get; set; } = new();

    public InventorySlotAmmo ClassAmmo { get; set; } = new();

    /// <summary>Clips by slot.</summary>
    public readonly Dictionary<InventorySlot, float> Clips = new();

    public float GetClipAmmoFromSlot(InventorySlot slot) => Clips.TryGetValue(slot, out var clip) ? clip : 0f;

    public void SetupAmmoType(AmmoType ammoType, float costOfBullet, int bulletsInClip, float bulletsToRefill)
    {
        var ammo = Of(ammoType);
        if (ammo == null) return;
        ammo.CostOfBullet = costOfBullet;
    }

    /// <summary>Adds a pickup's ammunition to the reserve, up to its cap.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void PickupAmmo(AmmoType ammoType, float ammoAmount)
    {
        var ammo = Of(ammoType);
        if (ammo == null) return;
        ammo.AmmoInPack = System.Math.Min(ammo.AmmoInPack + ammoAmount, ammo.AmmoMaxCap);
    }

    public void UpdateAllAmmoUI()
    {
    }

    public void UpdateSlotAmmoUI(InventorySlot slot)
    {
    }

    private InventorySlotAmmo Of(AmmoType type) => type switch
    {
        AmmoType.Standard => StandardAmmo,
        AmmoType.Special => SpecialAmmo,
        AmmoType.Class => ClassAmmo,
        _ => null,
    };

    public InventorySlotAmmo ResourcePackAmmo { get; set; } = new();
    public InventorySlotAmmo ConsumableAmmo { get; set; } = new();
    /// <summary>The pool a slot spends from, or null for a slot with none.</summary>
    public InventorySlotAmmo GetInventorySlotAmmo(InventorySlot slot) => slot switch
    {
        InventorySlot.GearStandard => StandardAmmo,
        InventorySlot.GearSpecial => SpecialAmmo,
        InventorySlot.GearClass => ClassAmmo,
        InventorySlot.ResourcePack => ResourcePackAmmo,
        InventorySlot.Consumable => ConsumableAmmo,
        _ => null,
    };
}
