using System;
using Player;

namespace ForgeCore;

// Redirects the local player's special ammunition pickups into the own
// special slot's pool while the redirect is on.
internal static class SpecialSlotHooks
{
    [HarmonyLib.HarmonyPatch(typeof(PlayerAmmoStorage), "PickupAmmo")]
    [HarmonyLib.HarmonyPrefix]
    static void PickupPrefix(PlayerAmmoStorage __instance, AmmoType ammoType, out float __state)
    {
        // NaN marks a pickup that was not redirected; the postfix returns early on it, so the slot
        // is never overwritten with a stale value.
        __state = float.NaN;
        try
        {
            if (ammoType != AmmoType.Special || !Redirects(__instance))
                return;

            // The slot's pack is swapped for the own pool so the game adds the pickup to the pool;
            // the pack's own value waits in the state until the postfix restores it.
            var slot = __instance.SpecialAmmo;
            __state = slot.AmmoInPack;
            slot.AmmoInPack = SpecialSlot.Local.Own.Pool;
        }
        catch (Exception error)
        {
            Plugin.Logger.ErrorOnce("core-redirecting-special-ammunition-pickup-failed",
                "Redirecting a special ammunition pickup failed: " + error);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(PlayerAmmoStorage), "PickupAmmo")]
    [HarmonyLib.HarmonyPostfix]
    static void PickupPostfix(PlayerAmmoStorage __instance, float __state)
    {
        // No swap happened, or the prefix failed before saving the pack, so there is nothing to
        // restore.
        if (float.IsNaN(__state))
            return;
        try
        {
            var own = SpecialSlot.Local;
            var slot = __instance.SpecialAmmo;
            // After the pickup, the pack holds the refilled pool; it is handed over before the
            // saved pack is put back.
            own.Refilled(slot.AmmoInPack);
            slot.AmmoInPack = __state;
            // The pack value changed twice outside the game's own flow, so the slot's display and
            // the backpack are refreshed by hand.
            __instance.UpdateSlotAmmoUI(InventorySlot.GearSpecial);
            PlayerBackpackManager.ForceLocalAmmoStorageUpdate();
        }
        catch (Exception error)
        {
            Plugin.Logger.ErrorOnce("core-restoring-slots-ammunition-after-redirected-pickup",
                "Restoring the slot's ammunition after a redirected pickup failed: " + error);
        }
    }

    // The game asks whether the slot needs ammunition from its own pack
    // alone. Reading the own pool instead keeps asking while the pool is
    // below the slot's cap.
    [HarmonyLib.HarmonyPatch(typeof(PlayerAmmoStorage), "NeedWeaponAmmo")]
    [HarmonyLib.HarmonyPostfix]
    static void NeedPostfix(PlayerAmmoStorage __instance, ref bool __result)
    {
        try
        {
            // A true answer from the game stands; only a false one is reconsidered, and only for
            // the local player's own storage.
            if (__result || !Redirects(__instance))
                return;
            if (SpecialSlot.Local.Own.Pool < __instance.SpecialAmmo.AmmoMaxCap)
                __result = true;
        }
        catch (Exception error)
        {
            Plugin.Logger.ErrorOnce("core-reading-own-special-weapons-need-ammunition",
                "Reading the own special weapon's need for ammunition failed: " + error);
        }
    }

    // The main backpack's storage only. Other backpacks' storages are
    // other players' gear; they keep the game's feed.
    static bool Redirects(PlayerAmmoStorage storage)
    {
        // Storages are compared by native pointer, since two managed wrappers of the same storage
        // would not match by reference.
        if (!SpecialSlot.Local.RedirectsRefill)
            return false;
        var backpack = PlayerBackpackManager.LocalBackpack;
        return backpack != null && backpack.AmmoStorage != null
            && backpack.AmmoStorage.Pointer == storage.Pointer;
    }

    internal static void CheckpointReached() => SpecialSlot.Local.CaptureCheckpoint();

    internal static void CheckpointReloaded() => SpecialSlot.Local.RecallCheckpoint();
}
