using System;
using ForgeCore;
using HarmonyLib;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// A restock the local player received — ammunition or tool refill — and who
/// gave it, when that is known.
/// </summary>
public readonly partial struct Resupply
{
    internal bool GiverIsLocal { get; }
    internal string GiverName { get; }
    internal Color GiverColour { get; }

    /// <summary>What the restock amounts to.</summary>
    public ResupplyKind Kind { get; }

    /// <summary>The fraction the restock gave, as the game sent it.</summary>
    public float Amount { get; }

    /// <summary>Who gave it, when a giver was noted shortly before; otherwise null.</summary>
    public SNet_Player? Giver { get; }

    /// <summary>When it was received, on the unscaled clock.</summary>
    public float At { get; }
}

/// <summary>
/// Recent restocks the local player received, oldest first; entries expire after
/// <see cref="Keep"/> seconds. Version bumps when the set changes.
/// </summary>
public sealed partial class GameResupplies
{
    // Capacity: when full, the oldest entry makes room.
    private const int Max = 6;

    // How long an entry lives, in seconds on the unscaled clock.
    public const float Keep = 6f;

    // How long after a giver is noted the next ammunition gift may name it.
    private const float GiftWindow = 3f;

    private int _count;
    private SNet_Player? _ammoGiver;

    // One hook, installed once.
    private static bool _installed;

    private readonly Resupply[] _entries = new Resupply[Max];
    /// <summary>
    /// Starting 10 s in the past keeps any giver outside the 3 s window until one is actually
    /// noted.
    /// </summary>
    private float _ammoGiverAt = -10f;

    internal GameResupplies() { }

    /// <summary>Bumps when the set of resupplies changes.</summary>
    public int Version { get; private set; }

    /// <summary>How many resupplies are recorded, 0 to 6.</summary>
    public int Count { get { Expire(); return _count; } }

    /// <summary>The resupplies themselves, index 0 the oldest.</summary>
    public Resupply Get(int index)
    {
        Expire();
        // Count and Get both expire first, so an entry older than 6 s is never returned.
        if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException(nameof(index));
        return _entries[index];
    }

    internal static void Install()
    {
        if (_installed) return;
        // The flag is set first, so a second Install returns before registering the SupplyGiven
        // handler again.
        _installed = true;
        PatchGroups.Ensure(PatchGroup.Resupplies);

        GameHooks.SupplyGiven.After((gift, ran) => { if (ran) UIKit.ResuppliesReading.Given(gift); });
    }

    private void Expire()
    {
        var now = Frame.UnscaledTime;
        var n = 0;
        while (n < _count && now - _entries[n].At > Keep) n++;
        if (n == 0) return;
        // With 5 entries and 2 expired, entries 2 to 4 move to 0 to 2 and the count becomes 3.
        // Slots past the count are never read.
        Array.Copy(_entries, n, _entries, 0, _count - n); // oldest first: the expired sit at the front
        _count -= n;
    }

    private void Add(ResupplyKind kind, float amount, SNet_Player? giver)
    {
        Expire();
        // At 6 entries, slot 0 is dropped and 1 to 5 shift down, so the new entry goes into slot
        // 5.
        if (_count == Max) { Array.Copy(_entries, 1, _entries, 0, Max - 1); _count--; } // oldest out
        _entries[_count++] = new Resupply(kind, amount, giver, Frame.UnscaledTime);
        Version++;
    }

    private void AmmoArrived(pAmmoGive data)
    {
        try
        {
            // Only a gift to the local player is listed.
            if (!data.targetPlayer.TryGetPlayer(out var target)
                || target == null || !target.IsLocal) return;
            var giver = Frame.UnscaledTime - _ammoGiverAt <= GiftWindow ? _ammoGiver : null;
            // The giver is cleared once a gift to the local player arrives, in or out of the
            // window, so one noting names at most one gift. Gifts to others return before this and
            // leave it in place.
            _ammoGiver = null;
            _ammoGiverAt = -10f;
            // Standard and special ammunition become one Ammo entry with the larger fraction. For
            // example, 0.2 and 0.35 give 0.35.
            var share = Math.Max(data.ammoStandardRel, data.ammoSpecialRel);
            if (share > 0) Add(ResupplyKind.Ammo, share, giver);
            // A gift that also carries class ammunition adds a second entry with the same giver.
            if (data.ammoClassRel > 0) Add(ResupplyKind.Tool, data.ammoClassRel, giver);
        }
        catch (Exception e) { Plugin.Error("ui-resupply-ammo-could-not-be-read", "An ammunition gift could not be read; it is not listed: " + e); }
    }

    [PatchGroup(PatchGroup.Resupplies)]
    [HarmonyPatch(typeof(PlayerBackpackManager), nameof(PlayerBackpackManager.ReceiveAmmoGive))]
    private static class AmmoGiven
    {
        private static void Postfix(pAmmoGive data) => UIKit.ResuppliesReading.AmmoArrived(data);
    }
}
