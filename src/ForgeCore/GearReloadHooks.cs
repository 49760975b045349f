using System;
using Gear;
using HarmonyLib;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// Scales the game's reload time by the factor the gear rules give for the weapon.
/// </summary>
internal static class GearReloadHooks
{
    [HarmonyPatch(typeof(BulletWeapon), nameof(BulletWeapon.ReloadTime), MethodType.Getter)]
    [HarmonyPostfix]
    private static void Postfix(BulletWeapon __instance, ref float __result)
    {
        if (__instance == null)
            return;
        try
        {
            // The factor receives the game's unscaled time and the product replaces it. For
            // example, a factor of 0.5 turns 2 s into 1 s.
            __result *= Gear.ReloadFactor(__instance, __result);
        }
        catch (Exception exception)
        {
            // On any failure the game's own reload time stands. The error is logged once under
            // this key, not on every reload.
            Plugin.Logger.ErrorOnce(
                "core-reload-lease-failed",
                "A reload lease failed: " + exception);
        }
    }
}
