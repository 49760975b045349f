/*
 * Harmony patches that let a special ammunition pickup by the local player fill a pool kept by
 * SpecialSlot.Local, used when that slot reports that refills are redirected. The prefix swaps the
 * pack's value for the pool and the game's PickupAmmo adds to it. The postfix then hands the
 * result to the slot and restores the pack. A NaN saved state tells the postfix that no swap
 * happened. Two further methods pass checkpoint capture and recall to the slot.
 */
using HarmonyLib;
using Player;
using SNetwork;

namespace ForgeCore;
internal static class SpecialSlotHooks {

    internal static void CheckpointReached() {
        SpecialSlot.Local.CaptureCheckpoint();
    }

    internal static void CheckpointReloaded() {
        SpecialSlot.Local.RecallCheckpoint();
    }

    [HarmonyPatch(typeof(PlayerAmmoStorage), nameof(PlayerAmmoStorage.PickupAmmo))]
    [HarmonyPrefix]
    private static void PickupPrefix(PlayerAmmoStorage __instance, AmmoType ammoType, out float __state) {
        // NaN marks no swap, so a pickup that is not redirected, or one that failed before saving,
        // leaves the postfix idle.
        __state = float.NaN;
        try {
            if (ammoType != AmmoType.Special || !Redirects(__instance)) {
                return;
            }

            var special = __instance.SpecialAmmo;
            __state = special.AmmoInPack;
            special.AmmoInPack = SpecialSlot.Local.Own.Pool;
        } catch (Exception e) {
            Plugin.Logger.ErrorOnce("core-redirecting-special-ammunition-pickup-failed", "Redirecting a special ammunition pickup failed: " + e);
        }
    }

    [HarmonyPatch(typeof(PlayerAmmoStorage), nameof(PlayerAmmoStorage.PickupAmmo))]
    [HarmonyPostfix]
    private static void PickupPostfix(PlayerAmmoStorage __instance, float __state) {
        if (float.IsNaN(__state)) {
            return;
        }

        try {
            var slot = SpecialSlot.Local;
            var special = __instance.SpecialAmmo;
            // The pack value after pickup is the pool plus what the game added; it goes to the
            // slot before the saved pack value is put back.
            slot.Refilled(special.AmmoInPack);
            special.AmmoInPack = __state;
            __instance.UpdateSlotAmmoUI(InventorySlot.GearSpecial);
            PlayerBackpackManager.ForceLocalAmmoStorageUpdate();
        } catch (Exception e) {
            Plugin.Logger.ErrorOnce("core-restoring-slots-ammunition-after-redirected-pickup", "Restoring the slot's ammunition after a redirected pickup failed: " + e);
        }
    }

    /// <summary>NeedWeaponAmmo only counts the owning slot: with it full another special weapon's pickup falls.</summary>
    [HarmonyPatch(typeof(PlayerBackpackManager), nameof(PlayerBackpackManager.NeedWeaponAmmo))]
    [HarmonyPostfix]
    private static void NeedPostfix(SNet_Player player, ref bool __result) {
        try {
            // Only turns false into true, for the local player, while the redirected pool is below
            // the pack's cap.
            if (__result || player == null || !player.IsLocal) {
                return;
            }

            var storage = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
            if (storage == null || !Redirects(storage)) {
                return;
            }

            if (SpecialSlot.Local.Own.Pool < storage.SpecialAmmo.AmmoMaxCap) {
                __result = true;
            }
        } catch (Exception e) {
            Plugin.Logger.ErrorOnce("core-reading-own-special-weapons-need-ammunition", "Reading the own special weapon's need for ammunition failed: " + e);
        }
    }

    private static bool Redirects(PlayerAmmoStorage storage) {
        if (!SpecialSlot.Local.RedirectsRefill) {
            return false;
        }

        var backpack = PlayerBackpackManager.LocalBackpack;
        // Native pointers are compared, so only the local backpack's own storage redirects.
        return backpack?.AmmoStorage != null && backpack.AmmoStorage.Pointer == storage.Pointer;
    }
}
