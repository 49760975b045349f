using System;
using Gear;
using HarmonyLib;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// Hooks into the game's gear icon rendering: this mod may load a job itself,
/// hide the loaded gear before it is rendered, and adjust the framing bounds the
/// game computed.
/// </summary>
[PatchGroup(PatchGroup.GearIcons)]
[HarmonyPatch(typeof(GearIconRendering), "LoadGearForIconJob")]
internal static class GearIconJob
{
    /// Lets this mod load the job; the game's own load runs only when it did not,
    /// or when loading it failed.
    [HarmonyPrefix]
    private static bool Prefix(GearIconRendering.IconRenderJob __0)
    {
        bool handled;
        try { handled = GearIcons.Load(__0); }
        catch (Exception e)
        {
            Plugin.Error("ui-gear-icon-job", "Gear icon job could not be loaded; the game loads it: " + e);
            // A failed load falls back to the game's own.
            handled = false;
        }
        // Building is true only while the game's own load runs; the finalizer clears it
        // afterwards.
        GearIcons.Building = !handled;
        // Returning false skips the game's load.
        return !handled;
    }

    /// After the load has ended however it did.
    [HarmonyFinalizer]
    private static Exception? Finalizer(Exception? __exception)
    {
        GearIcons.Building = false;
        // The exception, if any, passes on unchanged; this only resets the flag.
        return __exception;
    }
}

[PatchGroup(PatchGroup.GearIcons)]
[HarmonyPatch(typeof(GearIconRendering), "RenderIconJob")]
internal static class GearIconHiding
{
    /// Before the game renders the job's loaded gear.
    [HarmonyPrefix]
    private static void Prefix(GearIconRendering.IconRenderJob __0)
    {
        // A null job passes null to Hide.
        try { GearIcons.Hide(__0?.loadedGearGO); }
        catch (Exception e) { Plugin.Error("ui-gear-icon-hide", "Gear icon gear could not be hidden; it stays visible at the world origin while it is drawn: " + e); }
    }
}

[PatchGroup(PatchGroup.GearIcons)]
[HarmonyPatch(typeof(GearIconRendering), "RenderIconPrep")]
internal static class GearIconFraming
{
    /// After the game has framed the gear and returned its bounds; the game's
    /// framing stays when adjusting it fails.
    [HarmonyPostfix]
    private static void Postfix(GearIconRendering.IconRenderJob __0, ref Bounds __result)
    {
        try { GearIcons.Frame(__0, ref __result); }
        catch (Exception e) { Plugin.Error("ui-gear-icon-framing", "Gear icon framing could not leave additions out; the game's framing stays: " + e); }
    }
}
