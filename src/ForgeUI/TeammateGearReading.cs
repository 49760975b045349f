using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// Reads one teammate's loadout for the team strip: the three guns with their icons and how
/// full their pools are, the worn resource pack's kind and uses, and the consumable's icon and
/// count.
/// </summary>
internal static class TeammateGearReading
{
    /// Seconds before a gear whose icon was missing is asked for again.
    private const float IconRetry = 3f;

    /// Set once an unknown resource pack item has been logged.
    private static bool _packKindLogged;

    /// <summary>
    /// A teammate's loadout for the strip, empty when it cannot be read; the failure is logged
    /// and the next read tries again.
    /// </summary>
    internal static TeammateGear Of(SNetwork.SNet_Player owner)
    {
        // A null owner has nothing to read, so the empty gear is returned without logging.
        if (owner == null)
        {
            return default;
        }
        try
        {
            if (!Player.PlayerBackpackManager.TryGetBackpack(owner, out var pack) || pack == null)
            {
                return default;
            }
            var storage = pack.AmmoStorage;
            var packKind = PackOf(pack, storage, out var packUses);
            var consumable = Loaded(pack, Player.InventorySlot.Consumable)?.Instance;
            // Zero uses when no consumable is loaded or the storage has no consumable pool; a
            // negative count is clamped to zero below.
            var consumableUses = consumable == null || storage?.ConsumableAmmo == null ? 0 : storage.ConsumableAmmo.BulletsInPack;
            return new(Gun(pack, storage, Player.InventorySlot.GearStandard),
                Gun(pack, storage, Player.InventorySlot.GearSpecial),
                Gun(pack, storage, Player.InventorySlot.GearClass), packKind, packUses,
                consumable == null ? null : ItemModelIcons.Of(consumable), Math.Max(0, consumableUses));
        }
        catch (Exception ex)
        {
            Plugin.Error("ui-teammate-gear-could-not-be-read",
                "A teammate's gear could not be read; the cards show none for now: " + ex);
            return default;
        }
    }

    /// <summary>
    /// Only a slot that is filled, loaded and has a live instance counts. A half-loaded slot reads
    /// as empty, so callers can treat null as "no gear".
    /// </summary>
    private static Player.BackpackItem Loaded(Player.PlayerBackpack pack, Player.InventorySlot slot) =>
        pack.TryGetBackpackItem(slot, out var item) && item != null && item.IsLoaded && item.Instance != null ? item : null;

    /// <summary>
    /// Keyed by gear checksum. Retry is the unscaled time after which a missing sprite may be asked
    /// for again.
    /// </summary>
    private static readonly Dictionary<uint, (Sprite Sprite, float Retry)> Icons = [];

    /// <summary>
    /// Keyed by native pointer. A pointer can be reused once its object is collected, so every hit
    /// is checked with Same before use.
    /// </summary>
    private static readonly Dictionary<nint, (Item Item, Sprite Icon, bool Scoped)> Guns = [];

    private static readonly Dictionary<nint, (Item Item, ResourcePackKind Kind)> Packs = [];

    /// The cached item is still alive and is the one at this pointer.
    private static bool Same(Item kept, Item now) => kept != null && !kept.WasCollected && kept.Pointer == now.Pointer;

    private static TeammateItem Gun(Player.PlayerBackpack pack, Player.PlayerAmmoStorage storage, Player.InventorySlot slot)
    {
        var item = Loaded(pack, slot);
        if (item == null)
        {
            return default;
        }
        var instance = item.Instance;
        // Re-read when there is no entry, the pointer now holds another item, or the icon was
        // missing. The retry gate in IconOf stops the last case from asking every tick.
        if (!Guns.TryGetValue(instance.Pointer, out var read) || !Same(read.Item, instance) || read.Icon == null)
        {
            // Both facts are cached per item, so the IL2CPP cast is paid once per item rather
            // than once a tick per holder.
            var equippable = instance.TryCast<ItemEquippable>();
            read = (instance, IconOf(item.GearIDRange),
                equippable != null && equippable.AmmoType == Player.AmmoType.CurrentConsumable);
            // At 256 entries the whole cache is dropped rather than evicted; later reads rebuild
            // it one item at a time.
            if (Guns.Count >= 256)
            {
                Guns.Clear();
            }
            Guns[instance.Pointer] = read;
        }
        var scoped = read.Scoped;
        // A scoped gun and a gun without a capped slot both keep -1.
        float pool = -1f;          // no tank to read
        if (!scoped && storage != null)
        {
            var slotAmmo = storage.GetInventorySlotAmmo(slot);
            // A zero cap leaves the pool at -1 instead of showing a ratio of an empty tank.
            if (slotAmmo != null && slotAmmo.AmmoMaxCap > 0)
            {
                pool = Ease.Clamp01(slotAmmo.BulletsRelInPack);
            }
        }
        return new(read.Icon, pool, scoped);
    }

    /// <summary>
    /// What pack a teammate wears and how many uses it has left: the uses are re-read every
    /// tick from PlayerAmmoStorage.ResourcePackAmmo, the kind is cached per worn item.
    /// </summary>
    private static ResourcePackKind PackOf(Player.PlayerBackpack pack, Player.PlayerAmmoStorage storage, out int uses)
    {
        uses = 0;
        var item = Loaded(pack, Player.InventorySlot.ResourcePack);
        if (item == null)
        {
            return ResourcePackKind.None;
        }
        // Uses are read before the cache lookup, so they are fresh every tick even when the kind
        // comes from the cache.
        uses = storage?.ResourcePackAmmo != null ? Math.Max(0, storage.ResourcePackAmmo.BulletsInPack) : 0;
        if (Packs.TryGetValue(item.Instance.Pointer, out var read) && Same(read.Item, item.Instance))
        {
            return read.Kind;
        }
        var kind = ReadPackKind(item);
        if (Packs.Count >= 256)
        {
            Packs.Clear();
        }
        Packs[item.Instance.Pointer] = (item.Instance, kind);
        return kind;
    }

    /// <summary>
    /// The kind of a worn pack read off the game's ResourcePackFirstPerson; any other item reads
    /// as none, and the first such item is logged once.
    /// </summary>
    private static ResourcePackKind ReadPackKind(Player.BackpackItem item)
    {
        var first = item.Instance.TryCast<Gear.ResourcePackFirstPerson>();
        if (first == null)
        {
            // Logged once per process, whichever teammate wears the item.
            if (!_packKindLogged)
            {
                _packKindLogged = true;
                Plugin.Error("ui-teammate-pack-kind-unknown", "A teammate's resource pack is not the game's pack item ("
                    + item.Instance.GetType().Name + "); its kind is not shown.");
            }
            return ResourcePackKind.None;
        }
        return KindOf(first.m_packType);
    }

    /// <summary>
    /// The game's pack type as the strip's kind; any other type reads as none.
    /// </summary>
    internal static ResourcePackKind KindOf(eResourceContainerSpawnType type) => type switch
    {
        eResourceContainerSpawnType.AmmoWeapon => ResourcePackKind.Ammo,
        eResourceContainerSpawnType.AmmoTool => ResourcePackKind.Tool,
        eResourceContainerSpawnType.Health => ResourcePackKind.Medi,
        eResourceContainerSpawnType.Disinfection => ResourcePackKind.Disinfection,
        _ => ResourcePackKind.None,
    };

    /// <summary>
    /// A gear's icon by its checksum, cached; a missing one is asked for again after IconRetry
    /// seconds and logged once.
    /// </summary>
    private static Sprite IconOf(Gear.GearIDRange range)
    {
        if (range == null)
        {
            return null;
        }
        var id = range.GetChecksum();
        var now = Time.unscaledTime;
        // A hit holds while the sprite still has its texture, or, for a missing sprite, until its
        // retry time. Missing at 10 s means asked again from 13 s.
        if (Icons.TryGetValue(id, out var cached) && (cached.Sprite != null ? cached.Sprite.texture != null : now < cached.Retry))
        {
            return cached.Sprite;
        }
        var sprite = GearIcons.TryGetDrawn(id, out var drawn) ? drawn : null;
        // A found sprite stores a retry time too, but it is ignored while the texture lives.
        Icons[id] = (sprite, now + IconRetry);
        // HashSet.Add is false for a checksum already seen, so each missing icon is logged once.
        // The set is never cleared.
        if (sprite == null && MissingLogged.Add(id))
        {
            Plugin.Error("ui-teammate-gear-icon-missing", "The game has no icon for a teammate's gear " + id + "; its cell shows no picture until the game draws one.");
        }
        return sprite;
    }

    private static readonly HashSet<uint> MissingLogged = [];
}
