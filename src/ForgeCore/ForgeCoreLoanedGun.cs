using System;
using System.Diagnostics.CodeAnalysis;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections;
using Player;
using UnityEngine;

namespace ForgeCore;

/// <summary>Hand the local player a piece of gear like any other gun: equipped for real — scope,
/// laser, sounds, magazine and first-person view, exactly as finding it in the field does.</summary>
public static class LoanedGun
{
    public static bool TryLocalSpecial(out PlayerBackpack backpack, [NotNullWhen(true)] out BackpackItem? item)
    {
        // A null backpack means no local player yet; false then, with item left null.
        backpack = PlayerBackpackManager.LocalBackpack;
        item = null;
        return backpack != null
            && backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out item)
            && item != null;
    }

    /// <summary>Loaded and built as a weapon — the settled state.</summary>
    public static bool Settled(BackpackItem item, [NotNullWhen(true)] out BulletWeapon? weapon)
    {
        // A wrapper whose native object was collected counts as unsettled even when the item says
        // it is loaded.
        weapon = item.Instance?.TryCast<BulletWeapon>();
        return item.IsLoaded
            && weapon != null
            && !weapon.WasCollected
            && weapon.ArchetypeData != null
            && item.GearIDRange != null;
    }

    /// <summary>Hold the loaned gun's ammo outside the special slot while the game strips it,
    /// banking the magazine clips and pack rounds the level left behind. The underbarrel never
    /// rides along — this way arrives stripped, as the loan is lent.</summary>
    public static void OwnLeaves()
    {
        if (!TryLocalSpecial(out var backpack, out _))
            throw new InvalidOperationException("The special slot is not readable.");

        var storage = backpack.AmmoStorage;
        // The clip count is truncated to int before banking.
        Gear.SpecialSlot.OwnLeaves((int)storage.GetClipAmmoFromSlot(InventorySlot.GearSpecial),
            storage.SpecialAmmo.AmmoInPack);
    }

    /// <summary>Ready the effect prefabs before the level swap. The engine reads them
    /// unguarded one frame after the part handlers finish; a cold or failed read there
    /// throws inside the native part spawner and wedges it for every real gun that
    /// spawns afterwards.</summary>
    public static void Require(GearIDRange range)
    {
        var attempt = Gear.Prepare(range);
        // Anything but Ready throws, so callers never proceed to the level swap with effects
        // unread.
        if (attempt.Status != EffectReading.Ready)
            throw new InvalidOperationException(
                $"Native weapon effects are not ready ({attempt.Status}): {attempt.Detail}");
    }

    public static void Equip(GearIDRange range)
    {
        // The swap is opened before equipping so the part hook can match this spawn; on failure it
        // is closed again before throwing.
        BeginSwap();
        var attempt = Gear.EquipLocal(range);
        if (attempt.Status != EffectReading.Ready)
        {
            EndSwap();
            throw new InvalidOperationException(
                $"Native weapon effects are not ready ({attempt.Status}): {attempt.Detail}");
        }
    }

    /// <summary>Equip the gun you carried in from the last level, if any. Banked ammo follows
    /// the loan swap's own accounting; the banked underbarrel stays home.</summary>
    public static bool EquipOwn()
    {
        var own = Gear.SpecialSlot.Own;
        if (own is null) return false;
        // The carried gun is re-equipped through the same loan path, so it is prepared and tracked
        // the same way.
        Equip(new(own.GearJson));
        return true;
    }

    private static void BeginSwap()
    {
        Patches.Ensure("Gear.Parts", typeof(GearPartsStartedHook));
        // The level-end handler is subscribed once only; a second subscription would close swaps
        // twice.
        if (!_endWatched)
        {
            _endWatched = true;
            GameEvents.LevelEnded += EndSwap;
        }
        // Only the native pointer is kept, because each read returns a fresh wrapper that cannot
        // be compared by reference.
        _swappedFrom = TryLocalSpecial(out var backpack, out var old) && old!.Instance != null
            ? old.Instance.Pointer : IntPtr.Zero;

        // Fresh start — nothing else is assembling right now, since no loan swap
        // can open until this one closes.
        Assembling.Clear();
        _matched = false;
        _swapping = true;
    }

    public static void EndSwap()
    {
        // Safe to call with no swap open; it only resets flags and the tracking list.
        _swapping = false;
        Assembling.Clear();
    }
    private static readonly System.Collections.Generic.List<(nint, IEnumerator)> Assembling = new();
    private static bool _swapping, _matched, _finishing, _endWatched;
    private static nint _swappedFrom;
}

/// <summary>The native part spawn. Correlates one level spawn's part enumerator with its
/// gearspawner through the wrapper's backing pointer — the runtime hands out a fresh
/// managed wrapper on every read, so nothing else identifies the same call — and tells
/// finished spawns from suspended ones. Gun rigs are the only spawns native states can
/// delay at all.</summary>
[HarmonyPatch(typeof(GearPartSpawner._SpawnAllParts_d__15), nameof(GearPartSpawner._SpawnAllParts_d__15.MoveNext))]
static class GearPartsStartedHook
{
    [HarmonyPostfix]
    static void Postfix(GearPartSpawner._SpawnAllParts_d__15 __instance, bool __result)
    {
        try
        {
            // A step whose spawner is already gone is ignored.
            if (__instance.__4__this is { } spawner)
                LoanedGun.PartsStepped(spawner, __instance.Cast<IEnumerator>(), __result);
        }
        catch (Exception e)
        {
            // Errors are logged once and swallowed so a failure here never breaks the game's own
            // part coroutine.
            Plugin.Logger.ErrorOnce("core-reading-games-part-spawner-failed",
                $"Reading the game's part spawner failed: {e}");
        }
    }
}
