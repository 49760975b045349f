using Player;

namespace ForgeUI;

/// <summary>The half of <see cref="GearNames"/> that finds the rule for a gear slot.</summary>
internal static partial class GearNames
{
    /// <summary>
    /// The packet rule for the gear in the local backpack's slot, or null. Kept per slot while the
    /// slot holds the same item and gear, so a slot is looked up again only when its gear changes.
    /// </summary>
    private static GearNameRule RuleOf(int slot, PlayerBackpack backpack, InventorySlot use)
    {
        if (!backpack.TryGetBackpackItem(use, out var item) || item == null || item.Instance == null)
        {
            SlotItem[slot] = SlotRange[slot] = 0;
            SlotRule[slot] = null;
            return null;
        }
        var range = item.GearIDRange;
        nint itemAt = item.Instance.Pointer, rangeAt = range != null ? range.Pointer : 0;
        if (SlotItem[slot] == itemAt && SlotRange[slot] == rangeAt) return SlotRule[slot];
        SlotItem[slot] = itemAt;
        SlotRange[slot] = rangeAt;
        return SlotRule[slot] = range != null ? Book.Packet(range.PublicGearName) : null;
    }
}
