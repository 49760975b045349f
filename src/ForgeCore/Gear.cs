/*
 * Gives mods one place to change gear: spawning sentries with ammunition scaled by the owner's
 * class-ammunition pool, writing local ammunition, stacking reload multipliers, copying archetype
 * and recoil data, filtering the gear offered and admitted per slot, and guarding the class tool
 * slot while marked sentries spawn or run. Hooks are installed the first time a feature is used,
 * through Patches.Ensure or GameHooks. Offer rules and reload leases are applied as chains in
 * registration order, each stage seeing the previous stage's output. Open tool-slot watches share
 * a depth counter that suppresses class-slot deploys until each watch has ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AIGraph;
using Gear;
using GameData;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeCore;

/// <summary>Gear helpers shared by mods: sentry spawns, ammunition, reloads, weapon data and the gear on offer.</summary>
public static partial class Gear {
    /// <summary>
    /// Set after the first SpecialSlot read has asked for its hooks, so later reads skip that call.
    /// </summary>
    private static bool _slotPatched;
    /// <summary>
    /// Number of open tool-slot watches; while it is above zero, class-slot deploys are skipped. A
    /// spawn watch nested in a lifecycle step raises it to two.
    /// </summary>
    private static int _toolSlotDepth;

    /// <summary>
    /// Reused buffer for GetComponentsInParent in ItemOf; it is cleared after each use, so it holds
    /// nothing between calls.
    /// </summary>
    private static readonly Il2CppSystem.Collections.Generic.List<ItemEquippable> Owners = new Il2CppSystem.Collections.Generic.List<ItemEquippable>();

    /// <summary>
    /// Replaced as a whole on each change, never edited in place, so a ReloadFactor loop keeps
    /// iterating the array it started with.
    /// </summary>
    private static (string Owner, Func<BulletWeapon, float, float> Factor)[] _reloadLeases = Array.Empty<(string, Func<BulletWeapon, float, float>)>();

    /// <summary>
    /// Public instance properties declared on ArchetypeDataBlock itself that can be both read and
    /// written and take no index; members declared on base types are not included, and
    /// CopyArchetype sets persistentID by hand.
    /// </summary>
    private static readonly PropertyInfo[] ArchetypeProperties = typeof(ArchetypeDataBlock)
        .GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public)
        .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
        .ToArray();

    /// <summary>
    /// Kept in registration order; Project and Admit apply the entries in this order, and each
    /// registration's Dispose removes its own entry.
    /// </summary>
    private static readonly List<OfferOwner> OfferOwners = new List<OfferOwner>();

    /// <summary>
    /// Predicates on a sentry's public gear name; a sentry is marked when any of them returns true.
    /// </summary>
    private static readonly List<Func<string, bool>> ToolSlotMarks = new List<Func<string, bool>>();

    /// <summary>
    /// Native pointers of marked sentries. They are removed after a Destroy step or all cleared by
    /// ForgetToolSlotSentries.
    /// </summary>
    private static readonly HashSet<nint> ToolSlotSentries = new HashSet<nint>();

    public static SpecialSlot SpecialSlot {
        get {
            if (!_slotPatched) {
                Patches.Ensure("Gear.SpecialSlot", typeof(SpecialSlotHooks));
                _slotPatched = true;
            }
            return ForgeCore.SpecialSlot.Local;
        }
    }

    /// <summary>
    /// Picks the category block's archetype for the gear's fire mode; a Burst fire mode, for
    /// example, yields category.BurstArchetype. Returns 0 when the category block is missing or the
    /// mode is none of the four.
    /// </summary>
    public static uint ArchetypeId(GearIDRange gear) {
        GearCategoryDataBlock category = GameDataBlockBase<GearCategoryDataBlock>.GetBlock(gear.GetCompID(eGearComponent.Category));
        if (category == null)
            return 0u;
        return (eWeaponFireMode)gear.GetCompID(eGearComponent.FireMode) switch {
            eWeaponFireMode.Semi => category.SemiArchetype,
            eWeaponFireMode.Burst => category.BurstArchetype,
            eWeaponFireMode.Auto => category.AutoArchetype,
            eWeaponFireMode.SemiBurst => category.SemiBurstArchetype,
            _ => 0u,
        };
    }

    /// <summary>
    /// Searches the holder and its parents, inactive ones included, and returns the first
    /// ItemEquippable found, or null when there is none.
    /// </summary>
    public static ItemEquippable ItemOf(GearPartHolder holder) {
        if (holder == null)
            return null;
        holder.GetComponentsInParent<ItemEquippable>(true, Owners);
        ItemEquippable item = Owners.Count > 0 ? Owners[0] : null;
        Owners.Clear();
        return item;
    }

    public static GearAssetReading Prepare(GearIDRange gear) {
        return GearEffectAssets.Prepare(gear);
    }

    public static GearAssetReading PrepareSentry() {
        return GearEffectAssets.PrepareSentry();
    }

    /// <summary>
    /// True only when the owner's class slot holds a live item whose class-ammunition cap is above
    /// zero.
    /// </summary>
    public static bool SentryAmmoReady(PlayerAgent owner) {
        return TryClassPool(owner, out _);
    }

    public static (float, float) SpawnSentry(string gearJson, ItemReplicationManager.delItemCallback onSpawned, Vector3 position, Quaternion rotation, AIG_CourseNode node, PlayerAgent owner, float initialAmmo, float ammoCap) {
        return SpawnSentry(new GearIDRange(gearJson), onSpawned, position, rotation, node, owner, initialAmmo, ammoCap);
    }

    /// <summary>
    /// initialAmmo and ammoCap are multipliers of the class pool: with a pool of 200, 0.5 and 1
    /// spawn the sentry with 100 rounds and a cap of 200, and (100, 200) is returned. Throws when
    /// the pool cannot be read.
    /// </summary>
    public static (float, float) SpawnSentry(GearIDRange gear, ItemReplicationManager.delItemCallback onSpawned, Vector3 position, Quaternion rotation, AIG_CourseNode node, PlayerAgent owner, float initialAmmo, float ammoCap) {
        if (!TryClassPool(owner, out float pool))
            throw new InvalidOperationException("The class-ammunition pool is not readable yet; ask SentryAmmoReady first.");
        ItemReplicationManager.SpawnGear(gear, onSpawned, ItemMode.Instance, position, rotation, node, owner, initialAmmo * pool, ammoCap * pool);
        return (initialAmmo * pool, ammoCap * pool);
    }

    /// <summary>
    /// Same as the JSON overload, but the gear's public name is replaced before spawning.
    /// </summary>
    public static (float, float) SpawnSentry(string gearJson, string publicGearName, ItemReplicationManager.delItemCallback onSpawned, Vector3 position, Quaternion rotation, AIG_CourseNode node, PlayerAgent owner, float initialAmmo, float ammoCap) {
        return SpawnSentry(new GearIDRange(gearJson) { PublicGearName = publicGearName }, onSpawned, position, rotation, node, owner, initialAmmo, ammoCap);
    }

    /// <summary>
    /// Follows player, backpack, class slot and item in turn and fails at the first missing link,
    /// at a slot index beyond the array, or at an item whose native pointer is zero.
    /// </summary>
    private static bool TryClassPool(PlayerAgent owner, out float pool) {
        pool = 0f;
        if (owner.Owner == null || !PlayerBackpackManager.TryGetBackpack(owner.Owner, out PlayerBackpack backpack) || backpack?.Slots == null)
            return false;
        int slot = (int)InventorySlot.GearClass;
        ItemEquippable item = slot < backpack.Slots.Length ? backpack.Slots[slot]?.Instance?.TryCast<ItemEquippable>() : null;
        if (item == null || item.Pointer == IntPtr.Zero)
            return false;
        pool = item.GetClassAmmoMaxCap(owner.Owner);
        return pool > 0f;
    }

    /// <summary>
    /// Equips only when the gear's assets are ready; the returned reading tells the caller what
    /// happened otherwise.
    /// </summary>
    public static GearAssetReading EquipLocal(GearIDRange gear) {
        GearAssetReading reading = GearEffectAssets.Prepare(gear);
        if (reading.Status == GearAssetStatus.Ready)
            PlayerBackpackManager.EquipLocalGear(gear);
        return reading;
    }

    public static void SetLocalAmmoType(AmmoType type, float costOfBullet, int magazine) {
        PlayerAmmoStorage storage = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
        if (storage == null)
            throw new InvalidOperationException("The local player has no ammunition storage.");
        storage.SetupAmmoType(type, costOfBullet, magazine, -1f);
    }

    public static GearAssetReading EquipBot(SNet_Player bot, GearIDRange gear) {
        GearAssetReading reading = GearEffectAssets.Prepare(gear);
        if (reading.Status == GearAssetStatus.Ready)
            PlayerBackpackManager.EquipBotGear(bot, gear);
        return reading;
    }

    /// <summary>
    /// Writes the reserve into the pack for the given type, sets the magazine, then refreshes the
    /// UI and forces the storage update. The result is true only if both values read back exactly
    /// as written.
    /// </summary>
    public static bool WriteLocalAmmo(AmmoType type, BulletWeapon weapon, float reserve, int magazine) {
        if (weapon == null)
            throw new ArgumentNullException(nameof(weapon));
        PlayerAmmoStorage storage = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
        if (storage == null)
            throw new InvalidOperationException("The local player has no ammunition storage.");
        InventorySlotAmmo slotAmmo = type switch {
            AmmoType.Standard => storage.StandardAmmo,
            AmmoType.Special => storage.SpecialAmmo,
            AmmoType.Class => storage.ClassAmmo,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Only standard, special and class ammunition have a reserve."),
        };
        slotAmmo.AmmoInPack = reserve;
        weapon.SetCurrentClip(magazine);
        storage.UpdateAllAmmoUI();
        PlayerBackpackManager.ForceLocalAmmoStorageUpdate();
        return slotAmmo.AmmoInPack == reserve && weapon.GetCurrentClip() == magazine;
    }

    /// <summary>
    /// One lease per owner: leasing again replaces that owner's factor and moves it to the end, and
    /// a null factor removes it. Registers GearReloadHooks before touching the list.
    /// </summary>
    public static void LeaseReload(string owner, Func<BulletWeapon, float, float> factor) {
        if (owner == null)
            throw new ArgumentNullException(nameof(owner));
        Patches.Ensure("Gear.Reload", typeof(GearReloadHooks));
        (string Owner, Func<BulletWeapon, float, float> Factor)[] kept = Array.FindAll(_reloadLeases, lease => lease.Owner != owner);
        if (factor != null) {
            var leases = new (string Owner, Func<BulletWeapon, float, float> Factor)[kept.Length + 1];
            kept.CopyTo(leases, 0);
            leases[kept.Length] = (owner, factor);
            _reloadLeases = leases;
        } else {
            _reloadLeases = kept;
        }
    }

    /// <summary>
    /// Multiplies every lease's factor together, 1 when there are none; leases of 0.5 and 0.8 give
    /// 0.4.
    /// </summary>
    internal static float ReloadFactor(BulletWeapon weapon, float duration) {
        float factor = 1f;
        foreach (var lease in _reloadLeases)
            factor *= lease.Factor(weapon, duration);
        return factor;
    }

    /// <summary>
    /// Copies each property in ArchetypeProperties from source to a new block, then persistentID,
    /// so the copy shares the source's ID.
    /// </summary>
    public static ArchetypeDataBlock CopyArchetype(ArchetypeDataBlock source) {
        var copy = new ArchetypeDataBlock();
        foreach (PropertyInfo property in ArchetypeProperties)
            property.SetValue(copy, property.GetValue(source));
        copy.persistentID = source.persistentID;
        return copy;
    }

    /// <summary>
    /// Starts from a memberwise clone, so fields not overwritten below keep the source's values. A
    /// multiplier of 0.5 turns power 2..4 into 1..2.
    /// </summary>
    public static RecoilDataBlock ScaledRecoil(RecoilDataBlock source, float multiplier) {
        RecoilDataBlock scaled = source.MemberwiseClone().Cast<RecoilDataBlock>();
        scaled.power = new MinMaxValue { Min = source.power.Min * multiplier, Max = source.power.Max * multiplier };
        scaled.hipFireCrosshairRecoilPop = source.hipFireCrosshairRecoilPop * multiplier;
        scaled.recoilPosImpulse = source.recoilPosImpulse * multiplier;
        scaled.recoilPosShift = source.recoilPosShift * multiplier;
        scaled.recoilRotImpulse = source.recoilRotImpulse * multiplier;
        scaled.concussionIntensity = source.concussionIntensity * multiplier;
        return scaled;
    }

    /// <summary>
    /// Built on ProjectOffers. The projection drops gear that keep rejects and returns null when
    /// nothing was dropped, so the offer stands as it is. The admission keeps the request when its
    /// slot is unknown or keep allows it; otherwise it substitutes the first gear the game lists
    /// for that slot, and refuses with null when the slot has none.
    /// </summary>
    public static IDisposable RestrictOffers(string owner, Func<InventorySlot, GearIDRange, bool> keep) {
        if (string.IsNullOrWhiteSpace(owner))
            throw new ArgumentException("Name the owner (its plugin GUID).", nameof(owner));
        if (keep == null)
            throw new ArgumentNullException(nameof(keep));
        return ProjectOffers(owner, (InventorySlot slot, IReadOnlyList<GearIDRange> offered) => {
            var kept = new List<GearIDRange>(offered.Count);
            foreach (GearIDRange gear in offered) {
                if (keep(slot, gear))
                    kept.Add(gear);
            }
            return kept.Count != offered.Count ? kept : null;
        }, (GearIDRange requested) => {
            InventorySlot? slot = SlotOf(requested);
            if (!slot.HasValue || keep(slot.Value, requested))
                return requested;
            Il2CppReferenceArray<GearIDRange> available = GearManager.GetAllGearForSlot(slot.Value);
            if (available != null && available.Length > 0)
                return available[0];
            Plugin.Logger.ErrorOnce("core-gear-restriction-left-slot-empty-" + slot, owner + " allows no gear for the " + slot + " slot, so the choice for it was refused; the slot stays as the game has it.");
            return null;
        });
    }

    /// <summary>
    /// Wraps both delegates in Guard, appends the pair to the chain and returns a handle whose
    /// Dispose takes it out again. An owner passing no admission only shapes offers.
    /// </summary>
    public static IDisposable ProjectOffers(string owner, OfferProjection offers, LocalAdmission admit = null) {
        if (string.IsNullOrWhiteSpace(owner))
            throw new ArgumentException("Name the owner (its plugin GUID).", nameof(owner));
        if (offers == null)
            throw new ArgumentNullException(nameof(offers));
        Patches.Ensure("Gear.Offers", typeof(GearOfferHooks));
        var entry = new OfferOwner(Guard(owner, offers), admit == null ? null : Guard(owner, admit));
        OfferOwners.Add(entry);
        return new OfferRegistration(entry);
    }

    /// <summary>
    /// A projection that throws is logged once per owner and treated as returning null, so the
    /// offer stays as the previous stages left it.
    /// </summary>
    private static OfferProjection Guard(string owner, OfferProjection offers) {
        return (InventorySlot slot, IReadOnlyList<GearIDRange> offered) => {
            try {
                return offers(slot, offered);
            } catch (Exception ex) {
                Plugin.Logger.ErrorOnce("core-gear-offer-projection-" + owner, owner + " failed to project the gear offer; the game's offer stands: " + ex);
                return null;
            }
        };
    }

    /// <summary>
    /// An admission that throws is logged once per owner and lets the request through unchanged.
    /// </summary>
    private static LocalAdmission Guard(string owner, LocalAdmission admit) {
        return (GearIDRange requested) => {
            try {
                return admit(requested);
            } catch (Exception ex) {
                Plugin.Logger.ErrorOnce("core-gear-admission-" + owner, owner + " failed to rule on a gear choice; the choice stands: " + ex);
                return requested;
            }
        };
    }

    /// <summary>
    /// Reads the slot from the gear's base-item block; null when that block is missing.
    /// </summary>
    private static InventorySlot? SlotOf(GearIDRange gear) {
        ItemDataBlock item = GameDataBlockBase<ItemDataBlock>.GetBlock(gear.GetCompID(eGearComponent.BaseItem));
        if (item == null)
            return null;
        return item.inventorySlot;
    }

    /// <summary>
    /// Returns null to mean the game's own array stands, which happens with no owners, a null
    /// offer, or when every owner returns null. The offer is copied into a managed array first, and
    /// the owner list is snapshotted so registering or disposing during a projection does not
    /// disturb the loop. If A returns null and B keeps 3 of 5 items, the result holds those 3.
    /// </summary>
    internal static Il2CppReferenceArray<GearIDRange> Project(InventorySlot slot, Il2CppReferenceArray<GearIDRange> offered) {
        if (OfferOwners.Count == 0 || offered == null)
            return null;
        var original = new GearIDRange[offered.Length];
        for (int i = 0; i < original.Length; i++)
            original[i] = offered[i];
        IReadOnlyList<GearIDRange> current = original;
        bool changed = false;
        foreach (OfferOwner entry in OfferOwners.ToArray()) {
            IReadOnlyList<GearIDRange> projected = entry.Offers(slot, current);
            if (projected != null) {
                current = projected;
                changed = true;
            }
        }
        if (!changed)
            return null;
        var result = new GearIDRange[current.Count];
        for (int i = 0; i < result.Length; i++)
            result[i] = current[i];
        return new Il2CppReferenceArray<GearIDRange>(result);
    }

    /// <summary>
    /// Passes the request through each admission in turn; once one returns null, the rest are
    /// skipped and null, a refusal, is returned.
    /// </summary>
    internal static GearIDRange Admit(GearIDRange requested) {
        GearIDRange admitted = requested;
        foreach (OfferOwner entry in OfferOwners.ToArray()) {
            if (entry.Admit != null && admitted != null)
                admitted = entry.Admit(admitted);
        }
        return admitted;
    }

    /// <summary>
    /// The first mark installs the three game hooks; later calls only add to the mark list.
    /// </summary>
    public static void KeepToolSlot(Func<string, bool> carriesMark) {
        if (carriesMark == null)
            throw new ArgumentNullException(nameof(carriesMark));
        if (ToolSlotMarks.Count == 0) {
            // While any watch is open, a class-slot deploy is skipped.
            GameHooks.BackpackDeployed.Before((BackpackDeploy call) => {
                if (_toolSlotDepth > 0 && call.Slot == InventorySlot.GearClass)
                    call.Skip();
            });
            // Both trailing callbacks end the watch, so the depth count is lowered on either path.
            GameHooks.SentrySpawned.Around<ToolSlotWatch>(StartToolSlotSpawn,
                (_, watch, _) => EndToolSlotWatch(watch),
                (_, watch, _) => EndToolSlotWatch(watch));
            // Only the first trailing callback goes through EndToolSlotStep, which also forgets
            // the sentry after a Destroy step.
            GameHooks.SentryLifecycle.Around<ToolSlotWatch>(StartToolSlotStep,
                (call, watch, _) => EndToolSlotStep(call, watch),
                (_, watch, _) => EndToolSlotWatch(watch));
        }
        ToolSlotMarks.Add(carriesMark);
    }

    public static bool IsToolSlotKept(nint sentry) {
        return ToolSlotSentries.Contains(sentry);
    }

    internal static void ForgetToolSlotSentries() {
        ToolSlotSentries.Clear();
    }

    /// <summary>
    /// Unmarked sentries get no watch, and EndToolSlotWatch ignores a null watch. A marked one is
    /// recorded by pointer before its owner's backpack is looked up; any exception is logged once
    /// and the spawn goes unguarded.
    /// </summary>
    private static ToolSlotWatch StartToolSlotSpawn((SentryGunInstance Sentry, pGearSpawnData Data) call) {
        try {
            string name = call.Data.gearIDRange.publicName.data;
            bool marked = false;
            foreach (Func<string, bool> carriesMark in ToolSlotMarks) {
                if (carriesMark(name)) {
                    marked = true;
                    break;
                }
            }
            if (!marked)
                return null;
            ToolSlotSentries.Add(call.Sentry.Pointer);
            call.Data.owner.TryGetPlayer(out SNet_Player player);
            PlayerBackpack backpack = player != null && PlayerBackpackManager.TryGetBackpack(player, out PlayerBackpack found) ? found : null;
            return BeginToolSlotWatch(backpack, player?.NickName ?? "(unknown)", "spawn");
        } catch (Exception ex) {
            Plugin.Logger.ErrorOnce("core-could-not-guard-tool-slot-spawning", "Could not guard the tool slot for a spawning sentry: " + ex);
            return null;
        }
    }

    /// <summary>
    /// Watches only sentries recorded at spawn, using the backpack the sentry says it belongs to.
    /// </summary>
    private static ToolSlotWatch StartToolSlotStep(SentryCall call) {
        try {
            if (!ToolSlotSentries.Contains(call.Sentry.Pointer))
                return null;
            PlayerBackpack backpack = call.Sentry.m_belongsToBackpack;
            return BeginToolSlotWatch(backpack, backpack?.Owner?.NickName ?? "(unknown)", call.Step.ToString());
        } catch (Exception ex) {
            Plugin.Logger.ErrorOnce("core-could-not-guard-tool-slot-sentry", "Could not guard the tool slot for a sentry: " + ex);
            return null;
        }
    }

    /// <summary>
    /// The pointer is dropped only after the watch has ended, so the Destroy step itself is still
    /// guarded.
    /// </summary>
    private static void EndToolSlotStep(SentryCall call, ToolSlotWatch watch) {
        EndToolSlotWatch(watch);
        if (call.Step == SentryStep.Destroy)
            ToolSlotSentries.Remove(call.Sentry.Pointer);
    }

    /// <summary>
    /// Records the tool slot as it is now, then raises the depth count, so class-slot deploys are
    /// skipped until EndToolSlotWatch. Without a backpack the watch only holds the depth count.
    /// </summary>
    private static ToolSlotWatch BeginToolSlotWatch(PlayerBackpack backpack, string owner, string step) {
        var watch = new ToolSlotWatch { Backpack = backpack, Owner = owner, Step = step };
        // The slot is read before the count is raised, so a failed read leaves the count as it was.
        if (backpack is not null && backpack.Pointer != IntPtr.Zero)
            ReadToolSlot(backpack, watch);
        _toolSlotDepth++;
        return watch;
    }

    /// <summary>
    /// Lowers the depth without letting it go below zero, then compares the slot with the recorded
    /// snapshot. If the item name, deployed flag or status differs, the change is logged and the
    /// deployed flag and status are put back; the item itself is not restored. Recorded deployed
    /// true but now false leads to SetDeployed(true).
    /// </summary>
    private static void EndToolSlotWatch(ToolSlotWatch watch) {
        if (watch == null)
            return;
        if (_toolSlotDepth > 0)
            _toolSlotDepth--;
        PlayerBackpack backpack = watch.Backpack;
        // A watch without a live backpack only held the depth count.
        if (backpack is null || backpack.Pointer == IntPtr.Zero)
            return;
        try {
            string item = watch.Item;
            bool deployed = watch.Deployed;
            int status = watch.Status;
            ReadToolSlot(backpack, watch);
            if (watch.Item == item && watch.Deployed == deployed && watch.Status == status)
                return;
            Plugin.Logger.Error("core-sentry-changed-tool-slot-during-before",
                $"A sentry changed the tool slot of {watch.Owner} during {watch.Step} (before {item}, deployed {deployed}, status {status}; after {watch.Item}, deployed {watch.Deployed}, status {watch.Status}); restoring it.");
            backpack.SetDeployed(InventorySlot.GearClass, deployed);
            backpack.UpdateItemStatus(InventorySlot.GearClass, (eInventoryItemStatus)status);
        } catch (Exception ex) {
            Plugin.Logger.ErrorOnce("core-could-not-verify-tool-slot", "Could not verify the tool slot after a sentry " + watch.Step + ": " + ex);
        }
    }

    /// <summary>
    /// An empty slot is recorded as "(empty)" with status 0.
    /// </summary>
    private static void ReadToolSlot(PlayerBackpack backpack, ToolSlotWatch into) {
        into.Deployed = backpack.IsDeployed(InventorySlot.GearClass);
        if (!backpack.TryGetBackpackItem(InventorySlot.GearClass, out BackpackItem item) || item is null) {
            into.Item = "(empty)";
            into.Status = 0;
            return;
        }
        into.Item = item.Name ?? "(unnamed)";
        into.Status = (int)item.Status;
    }

    /// <summary>
    /// One registration; Admit is null when the owner gave no admission.
    /// </summary>
    private sealed class OfferOwner {
        internal readonly OfferProjection Offers;
        internal readonly LocalAdmission Admit;

        internal OfferOwner(OfferProjection offers, LocalAdmission admit) {
            Offers = offers;
            Admit = admit;
        }
    }

    private sealed class OfferRegistration : IDisposable {
        private OfferOwner _entry;

        internal OfferRegistration(OfferOwner entry) {
            _entry = entry;
        }

        /// <summary>
        /// A second Dispose does nothing, since the entry is cleared after the first.
        /// </summary>
        public void Dispose() {
            if (_entry == null)
                return;
            OfferOwners.Remove(_entry);
            _entry = null;
        }
    }

    /// <summary>
    /// Snapshot of the class slot taken when a watch begins, with the owner and step used in log
    /// messages.
    /// </summary>
    private sealed class ToolSlotWatch {
        internal PlayerBackpack Backpack;
        internal bool Deployed;
        internal int Status;
        internal string Owner = "";
        internal string Step = "";
        internal string Item = "";
    }

    /// <summary>
    /// Returns the gear to use in place of the request, or null to refuse it.
    /// </summary>
    public delegate GearIDRange LocalAdmission(GearIDRange requested);

    /// <summary>
    /// Returns the new list for the slot, or null to leave the offer unchanged.
    /// </summary>
    public delegate IReadOnlyList<GearIDRange> OfferProjection(InventorySlot slot, IReadOnlyList<GearIDRange> offered);
}
