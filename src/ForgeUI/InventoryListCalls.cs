using HarmonyLib;
using UnityEngine;

namespace ForgeUI;

// The inventory's own writes are held back for hidden weapon-list items;
// after each write, the mod's names and counts are refreshed.
internal static class InventoryListCalls
{
    [PatchGroup(PatchGroup.ListCalls)]
    [HarmonyPatch(typeof(PUI_Inventory), nameof(PUI_Inventory.UpdateAllSlots))]
    private static class AllSlots
    {
        /// <summary>
        /// Returning false skips the game's refill of every slot. If the check throws, the game's
        /// write goes ahead.
        /// </summary>
        private static bool Prefix(PUI_Inventory __instance)
        {
            try
            {
                return !WeaponListHidden.HoldsAll(__instance);
            }
            catch (Exception exception)
            {
                Plugin.Error("ui-holding-weapon-list-hidden-item-failed", $"Holding the weapon list for a hidden item failed: {exception}");
                return true;
            }
        }

        /// <summary>
        /// Harmony runs postfixes even when a prefix skipped the original, so names are refreshed
        /// after held calls too.
        /// </summary>
        private static void Postfix() => InventoryListCalls.Named();
    }

    [PatchGroup(PatchGroup.ListCalls)]
    [HarmonyPatch(typeof(PUI_Inventory), nameof(PUI_Inventory.UpdateInfoForItem))]
    private static class ItemInfo
    {
        private static bool Prefix(PUI_Inventory __instance, Player.BackpackItem bpItem)
            => !WeaponListHidden.Holds(__instance, bpItem);

        private static void Postfix(PUI_Inventory __instance)
        {
            // A row write marks the names to be read again and names the rows anew.
            if (PatchGroups.Has(PatchGroup.Inventory)) UIKit.InventoryReading.MarkNamesDirty();
            if (PatchGroups.Has(PatchGroup.GearNames)) GearNames.ListRowsNamed(__instance);
            InventoryListCalls.Named();
        }
    }

    [PatchGroup(PatchGroup.ListCalls)]
    [HarmonyPatch(typeof(PUI_Inventory), nameof(PUI_Inventory.UpdateAmmoForItem))]
    private static class ItemAmmo
    {
        private static bool Prefix(PUI_Inventory __instance, Player.BackpackItem bpItem)
            => !WeaponListHidden.Holds(__instance, bpItem);

        /// <summary>
        /// Ammo writes only mark counts to be read again; names are left alone.
        /// </summary>
        private static void Postfix() => InventoryListCalls.Counted();
    }

    // Slot ammo writes are held back for hidden items too; the counts are
    // marked to be read again after them.
    [PatchGroup(PatchGroup.ListCalls)]
    [HarmonyPatch(typeof(PUI_Inventory), nameof(PUI_Inventory.SetSlotAmmo))]
    private static class SlotAmmo
    {
        private static bool Prefix(PUI_Inventory __instance, Player.InventorySlot slot)
        {
            try
            {
                return !WeaponListHidden.HoldsSlot(__instance, slot);
            }
            catch (Exception exception)
            {
                Plugin.Error("ui-holding-weapon-lists-counts-hidden-item", $"Holding the weapon list's counts for a hidden item failed: {exception}");
                return true;
            }
        }

        private static void Postfix() => InventoryListCalls.Counted();
    }

    // Names the list slots again after the game wrote them.
    private static void Named()
    {
        if (PatchGroups.Has(PatchGroup.GearNames)) GearNames.ListSlotNamed();
    }

    private static void Counted()
    {
        if (PatchGroups.Has(PatchGroup.Inventory)) UIKit.InventoryReading.MarkNumbersDirty();
    }
}
