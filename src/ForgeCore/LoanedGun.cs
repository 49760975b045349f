using System;
using System.Collections;
using System.Collections.Generic;
using Player;

namespace ForgeCore;

/// <summary>
/// Lends the local player a special weapon in place of their own, and watches
/// the game's part assembly while the loan is being equipped.
/// </summary>
public static class LoanedGun
{
    private static bool _swapping, _matched, _finishing, _endWatched;

    /// <summary>The instance the local player had holstered, before any loan.</summary>
    private static nint _swappedFrom;

    /// <summary>
    /// On false, backpack may still be set when only the special slot is empty or unreadable.
    /// </summary>
    public static bool TryLocalSpecial(
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out PlayerBackpack? backpack,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out BackpackItem? item)
    {
        backpack = PlayerBackpackManager.LocalBackpack;
        item = null;
        return backpack != null
            && backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out item)
            && item != null;
    }

    /// <summary>
    /// The native instance, once the game has loaded and produced its parts.
    /// </summary>
    public static bool Settled(BackpackItem item,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out global::Gear.BulletWeapon? weapon)
    {
        // TryCast gives null when the instance is not a BulletWeapon, and Settled is then false.
        weapon = item.Instance?.TryCast<global::Gear.BulletWeapon>();
        return item.IsLoaded && weapon != null && !weapon.WasCollected
            && weapon.ArchetypeData != null && item.GearIDRange != null;
    }

    /// <summary>
    /// Passes the special slot's clip and pack ammo on as the own weapon leaves;
    /// throws when the slot is not readable.
    /// </summary>
    public static void OwnLeaves()
    {
        // Throws rather than passing on zero ammo for an unreadable slot.
        if (!TryLocalSpecial(out var backpack, out var item)) throw new
            System.InvalidOperationException("The special slot is not readable.");

        var storage = backpack.AmmoStorage;
        Gear.SpecialSlot.OwnLeaves(
            (int)storage.GetClipAmmoFromSlot(InventorySlot.GearSpecial), storage.SpecialAmmo.AmmoInPack);
    }

    /// <summary>
    /// Refuses unless the native weapon effect assets are ready.
    /// </summary>
    public static void Require(global::Gear.GearIDRange range)
    {
        var reading = Gear.Prepare(range);
        if (reading.Status != GearAssetStatus.Ready)
            throw new InvalidOperationException(
                $"Native weapon effects are not ready ({reading.Status}): {reading.Detail}");
    }

    /// <summary>Equips a definition the caller has already read with Require.</summary>
    public static void Equip(global::Gear.GearIDRange range)
    {
        BeginSwap();
        // Watching starts before the equip call, so any part assembly that the call starts is
        // recorded.
        var reading = Gear.EquipLocal(range);
        if (reading.Status != GearAssetStatus.Ready)
        {
            // On failure the watch ends, so later assemblies are not taken for this loan.
            EndSwap();
            throw new InvalidOperationException(
                $"Native weapon effects are not ready ({reading.Status}): {reading.Detail}");
        }
    }

    /// <summary>
    /// Equips the local player's own special weapon again; false when none is recorded.
    /// </summary>
    public static bool EquipOwn()
    {
        if (Gear.SpecialSlot.Own is not { } own) return false;
        Equip(new global::Gear.GearIDRange(own.GearJson));
        return true;
    }

    /// <summary>
    /// Starts watching the game's part assembly, and records the instance the
    /// local player held before the swap.
    /// </summary>
    private static void BeginSwap()
    {
        Patches.Ensure("Gear.Parts", typeof(GearPartsStartedHook));
        // LevelEnded is subscribed only once across all swaps, so a swap still running when the
        // level ends is cleared.
        if (!_endWatched)
        {
            _endWatched = true;
            GameEvents.LevelEnded += EndSwap;
        }

        // Zero when there is no special slot or no instance in it.
        _swappedFrom = TryLocalSpecial(out _, out var holstered)
            && holstered.Instance != null
                ? holstered.Instance.Pointer : System.IntPtr.Zero;
        // Assemblies from an earlier swap are dropped so only this swap's are matched.
        Assembling.Clear();
        _matched = false;
        _swapping = true;
    }

    /// <summary>
    /// Stops watching and forgets the assemblies seen so far.
    /// </summary>
    public static void EndSwap()
    {
        _swapping = false;
        Assembling.Clear();
    }

    /// <summary>
    /// Follows one step of a part assembly while a swap is open: an assembly is recorded at its
    /// first step and dropped at its last. Once the special slot holds a settled weapon other than
    /// the one swapped from, the loan is matched, and the swap ends when no recorded assembly is
    /// still running.
    /// </summary>
    internal static void PartsStepped(global::Gear.GearPartSpawner spawner,
        global::Gear.GearPartSpawner._SpawnAllParts_d__15 parts, bool more)
    {
        if (!_swapping) return;
        var index = Assembling.FindIndex(entry => entry.Spawner == spawner.Pointer);
        if (more)
        {
            if (index < 0) Assembling.Add((spawner.Pointer, parts.Cast<Il2CppSystem.Collections.IEnumerator>()));
            return;
        }

        if (index >= 0) Assembling.RemoveAt(index);
        // The instance is compared by pointer, because each read gives a fresh wrapper.
        _matched = _matched || (TryLocalSpecial(out _, out var item) && Settled(item, out var weapon)
            && weapon.Pointer != _swappedFrom);
        if (_matched && Assembling.Count == 0) EndSwap();
    }

    /// <summary>
    /// The part assemblies seen while swapping.
    /// </summary>
    private static readonly List<(nint Spawner, Il2CppSystem.Collections.IEnumerator Parts)> Assembling = new();
}

/// <summary>
/// Passes each step of the game's gear part assembly to the loan and to the gear icons.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(global::Gear.GearPartSpawner._SpawnAllParts_d__15), "MoveNext")]
internal static class GearPartsStartedHook
{
    /// <summary>
    /// Runs after every step of the game's assembly iterator; __result is false once the assembly
    /// has finished.
    /// </summary>
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(global::Gear.GearPartSpawner._SpawnAllParts_d__15 __instance, bool __result)
    {
        // Errors are caught and logged once so they do not propagate into the game's assembly.
        try
        {
            if (__instance.__4__this is not { } spawner) return;
            LoanedGun.PartsStepped(spawner, __instance, __result);
            ForgeUI.GearIcons.PartsStepped(spawner);
        }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce("core-reading-games-part-spawner-failed",
                "Reading the game's part spawner failed: " + e);
        }
    }
}
