// Stand-in for the game's ItemEquippable, written from ForgeCore's callers.

/// <summary>An item that a player can hold.</summary>
public class ItemEquippable : Item
{
    public ItemEquippable(nint pointer) : base(pointer)
    {
    }

    public ItemEquippable() : base(0)
    {
    }

    public Player.PlayerAgent Owner { get; set; }

    /// <summary>Whether this is the first-person copy the local player holds.</summary>
    public bool IsFirstPerson { get; set; }

    /// <summary>The class-ammunition cap this item gives its owner.</summary>
    public float ClassAmmoMaxCap { get; set; }

    public float GetClassAmmoMaxCap(SNetwork.SNet_Player owner) => ClassAmmoMaxCap;

    /// <summary>A trigger pull on an empty weapon: the game plays its dry-fire click.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void TriggerDryFire()
    {
    }

    /// <summary>Whether the item is reloading.</summary>
    public bool IsReloading { get; private set; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void OnGearSpawnComplete() => m_gearSpawnComplete = true;

    /// <summary>Whether its gear has spawned completely.</summary>
    public bool m_gearSpawnComplete;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void OnWield()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void OnUnWield()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void TryTriggerReloadAnimationSequence() => IsReloading = true;

    /// <summary>The reload animation's end callback.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void _TryTriggerReloadAnimationSequence_b__145_0() => IsReloading = false;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetAttachedFlashlightEnabled(bool enabled)
    {
    }

    public string ArchetypeName { get; set; } = "";
    public Player.AmmoType AmmoType { get; set; }
    public bool AimButtonHeld { get; set; }
    public float ReloadTime { get; set; } = 2f;

    /// <summary>The nodes its hands, muzzle and sight align to.</summary>
    public UnityEngine.Transform m_rightHandGripAlign;
    public UnityEngine.Transform m_leftHandGripAlign;
    public UnityEngine.Transform MuzzleAlign { get; set; }
    public UnityEngine.Transform SightLookAlign { get; set; }

    /// <summary>Its gear's parts.</summary>
    public Gear.GearPartHolder GearPartHolder { get; set; }

    /// <summary>Its first-person settings: for its gear, and for the item itself.</summary>
    public GameData.ItemFPSSettingsDataBlock m_itemFPSSettingsForGear;
    public GameData.ItemFPSSettingsDataBlock m_itemFPSSettingsForItem;

    public void SetItemFPSSettingsForGear(GameData.ItemFPSSettingsDataBlock settings) => m_itemFPSSettingsForGear = settings;
}
