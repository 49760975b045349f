using ForgeCore;
using Gear;
using Player;
using UnityEngine;

namespace ForgeUI;

/// <summary>The half of <see cref="GameInventory"/> that reads the rows and the carried object.</summary>
public sealed partial class GameInventory
{
    /// <summary>The slots the weapon list shows, in its order.</summary>
    private static readonly InventorySlot[] ListSlots =
    {
        InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearClass, InventorySlot.GearMelee,
        InventorySlot.ResourcePack, InventorySlot.Consumable, InventorySlot.HackingTool,
    };

    /// <summary>
    /// Reads the local player's rows: each loaded slot of the list with its key, kind and name (the
    /// weapon list's own line where it shows one, so a renamed line reads renamed), whether it is
    /// wielded, its magazine and reserve, and its picture. The names and pictures are read again
    /// only when <paramref name="names"/> asks or the slot holds another item; the keys when
    /// <paramref name="keys"/> does. True when any row changed.
    /// </summary>
    private bool Rebuild(bool names, bool keys)
    {
        if (keys) RefreshKeys(ref names);
        var local = Players.Local;
        var backpack = local != null && !local.WasCollected ? PlayerBackpackManager.LocalBackpack : null;
        var dirty = false;
        var n = 0;
        if (backpack != null)
        {
            var storage = backpack.AmmoStorage;
            var inventory = local.Inventory;
            var wielded = inventory != null && !inventory.WasCollected ? inventory.WieldedSlot : InventorySlot.None;
            var lines = GuiManager.PlayerLayer?.Inventory?.m_inventorySlots;
            foreach (var slot in ListSlots)
            {
                if (n >= Max) break;
                if (!backpack.TryGetBackpackItem(slot, out var item) || item == null || !item.IsLoaded || item.Instance == null) continue;
                var instance = item.Instance;
                var fresh = _items[n] != instance.Pointer;
                var old = _rows[n];
                string name = old.Name, kind = old.Kind;
                var icon = old.Icon;
                if (names || fresh || name == null)
                {
                    var line = lines != null && lines.TryGetValue(slot, out var shown) && shown != null ? shown.m_selected_detailedName : null;
                    name = line != null && !line.WasCollected && !string.IsNullOrEmpty(line.text) ? line.text : instance.PublicName ?? "";
                    var equippable = instance.TryCast<ItemEquippable>();
                    kind = equippable != null ? equippable.ArchetypeName ?? "" : "";
                    icon = ModelPictured(slot) ? ModelIcon(slot)
                        : item.GearIDRange != null && GearIcons.TryGetDrawn(item.GearIDRange.GetChecksum(), out var drawn) ? drawn : null;
                }

                int clip = -1, reserve = -1, clipSize = -1, reserveMax = -1;
                var reserveRel = -1f;
                var infinite = false;
                var slotAmmo = storage?.GetInventorySlotAmmo(slot);
                if (slotAmmo != null && slotAmmo.AmmoMaxCap > 0f)
                {
                    reserve = slotAmmo.BulletsInPack;
                    reserveRel = Ease.Clamp01(slotAmmo.BulletsRelInPack);
                    reserveMax = slotAmmo.CostOfBullet > 0f ? (int)(slotAmmo.AmmoMaxCap / slotAmmo.CostOfBullet) : -1;
                }
                else if (slot == InventorySlot.GearClass)
                {
                    // A tool with no pool to spend from runs for ever.
                    infinite = true;
                }
                var weapon = instance.TryCast<BulletWeapon>();
                if (weapon != null)
                {
                    clip = weapon.GetCurrentClip();
                    clipSize = weapon.ClipSize;
                }

                var row = new InventoryRow(slot, _keys[(byte)slot], kind, name, slot == wielded, clip, reserve, reserveRel, infinite, -1f, icon, clipSize, reserveMax);
                if (fresh || !Same(row, old)) dirty = true;
                _rows[n] = row;
                _items[n] = instance.Pointer;
                _facts[n] = new SlotFacts(slot, row.Selected, clip, clipSize, infinite);
                n++;
            }
        }

        if (n != _count) dirty = true;
        for (var i = n; i < _count; i++)
        {
            _rows[i] = default;
            _items[i] = 0;
            _facts[i] = default;
        }
        _count = n;
        RefreshHeld();
        return dirty;
    }

    /// <summary>
    /// Reads what the local player carries in hand (a level item): its name and, when it is new or
    /// its key was not found, the key it is put down with. True when anything changed.
    /// </summary>
    private bool ReadCarry()
    {
        var local = Players.Local;
        var backpack = local != null && !local.WasCollected ? PlayerBackpackManager.LocalBackpack : null;
        Item item = backpack != null && backpack.TryGetBackpackItem(InventorySlot.InLevelCarry, out var held) && held != null && held.IsLoaded ? held.Instance : null;
        if (item == null || item.WasCollected)
        {
            if (!Carrying) return false;
            Carrying = false;
            CarryName = "";
            CarryDropKey = "";
            _carried = 0;
            return true;
        }

        var changed = !Carrying || _carried != item.Pointer;
        Carrying = true;
        var name = item.PublicName ?? "";
        if (name != CarryName) { CarryName = name; changed = true; }
        var now = Frame.UnscaledTime;
        // The key is read when the item is new, and looked for again every second while it has none.
        if (_carried != item.Pointer || (CarryDropKey.Length == 0 && now >= _nextDropKey))
        {
            _carried = item.Pointer;
            _nextDropKey = now + KeysEvery;
            var key = DropKey(item);
            if (key != CarryDropKey) { CarryDropKey = key; changed = true; }
        }
        return changed;
    }
}
