using System;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;

namespace ForgeCore;

/// <summary>
/// Passes two of the game's gates through the gear rules: the function that offers what a slot
/// may carry, and the function that equips the local player's gear choice.
/// </summary>
internal static class GearOfferHooks
{
    /// <summary>
    /// This runs last, so the gear rules project the offer after other patches have changed it.
    /// </summary>
    [HarmonyPatch(typeof(GearManager), nameof(GearManager.GetAllGearForSlot))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Offered(InventorySlot slot, ref Il2CppReferenceArray<GearIDRange> __result)
    {
        try
        {
            // A null projection means no change, and the game's offer stands.
            var projected = Gear.Project(slot, __result);
            if (projected is not null)
            {
                __result = projected;
            }
        }
        catch (Exception exception)
        {
            Plugin.Logger.ErrorOnce(
                "core-gear-offer-hook-failed",
                "Projecting the gear offer failed; the game's offer stands: " + exception);
        }
    }

    /// <summary>Refuses or replaces a local gear choice.</summary>
    [HarmonyPatch(typeof(PlayerBackpackManager), nameof(PlayerBackpackManager.EquipLocalGear))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    private static bool Equipping(ref GearIDRange? gearSetup)
    {
        // A null choice passes to the game unruled.
        if (gearSetup is null)
        {
            return true;
        }
        try
        {
            var ruled = Gear.Admit(gearSetup);
            if (ruled is null)
            {
                // A null ruling refuses the choice, and the game's equip does not run.
                return false;
            }
            gearSetup = ruled;
            return true;
        }
        catch (Exception exception)
        {
            Plugin.Logger.ErrorOnce(
                "core-gear-admission-hook-failed",
                "Ruling on a local gear choice failed; the choice stands: " + exception);
            // On any failure the choice is equipped as given. The error is logged once under this
            // key.
            return true;
        }
    }
}
