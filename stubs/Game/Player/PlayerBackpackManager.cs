// Stand-in for the game's PlayerBackpackManager, written from ForgeCore's callers.
using UnityEngine;

namespace Player;

/// <summary>The players' backpacks, by owner.</summary>
public static class PlayerBackpackManager
{
    /// <summary>The shader keyword that draws a material as first-person content.</summary>
    public const string ENABLE_FPS_RENDERING = "ENABLE_FPS_RENDERING";

    /// <summary>Backpacks by owner lookup; a test fills it.</summary>
    public static readonly Dictionary<ulong, PlayerBackpack> Backpacks = new();

    public static PlayerBackpack LocalBackpack { get; set; }

    public static bool TryGetBackpack(SNetwork.SNet_Player player, out PlayerBackpack backpack)
    {
        backpack = null;
        return player != null && Backpacks.TryGetValue(player.Lookup, out backpack);
    }

    public static PlayerBackpack GetBackpack(SNetwork.SNet_Player player) => TryGetBackpack(player, out var backpack) ? backpack : null;

    /// <summary>Equips gear on the local player (patched by the gear-offer hooks).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void EquipLocalGear(Gear.GearIDRange gearSetup)
    {
    }

    public static void EquipBotGear(SNetwork.SNet_Player bot, Gear.GearIDRange gearSetup)
    {
    }

    public static void ForceLocalAmmoStorageUpdate()
    {
    }

    /// <summary>Whether the player could take weapon ammunition.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool NeedWeaponAmmo(SNetwork.SNet_Player player)
    {
        var storage = GetBackpack(player)?.AmmoStorage;
        return storage != null && (storage.StandardAmmo.AmmoInPack < storage.StandardAmmo.AmmoMaxCap
            || storage.SpecialAmmo.AmmoInPack < storage.SpecialAmmo.AmmoMaxCap);
    }

    public static void WantToDropItem_Local(pItemData itemData, Vector3 position, Quaternion rotation, bool throwItem)
    {
    }

    /// <summary>Whether the local player's backpack holds an item in the slot.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool HasItem_Local(InventorySlot slot) => LocalBackpack != null && LocalBackpack.TryGetBackpackItem(slot, out _);

    /// <summary>An ammunition gift arrives from the session.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void ReceiveAmmoGive(pAmmoGive data)
    {
    }

    /// <summary>Draws an object's materials as first-person content (or not): sets the keyword on each.</summary>
    public static void SetFPSRendering(GameObject go, bool enabled)
    {
        foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
            foreach (var material in renderer.sharedMaterials)
            {
                if (material == null) continue;
                if (enabled) material.EnableKeyword(ENABLE_FPS_RENDERING);
                else material.DisableKeyword(ENABLE_FPS_RENDERING);
            }
    }
}
