using GTFO.API;
using HarmonyLib;

namespace ForgeCore;

/// <summary>
/// Supplies local progress into the game's own progress handling for a rundown a mod supplies;
/// any other request goes on to the game's drop server.
/// </summary>
internal static class ProgressionHook
{
    /// <summary>
    /// High priority runs this before other prefixes at normal priority.
    /// </summary>
    [HarmonyPatch(typeof(RundownManager), nameof(RundownManager.UpdateRundownProgression))]
    [HarmonyPrefix, HarmonyPriority(Priority.High)]
    private static bool Answer(RundownManager __instance, string __0, bool __1)
    {
        try
        {
            // Returning false skips the game's method. Request returns true only once it has
            // queued a local answer, so the drop server is asked only for rundowns no mod
            // supplies.
            return !Progression.Request(__instance, __0, __1);
        }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce("core-progression-supply-failed",
                "Local progress could not be handed to the game; the request goes to the game's drop server: " + e);
            // On an exception, returning true leaves the request to the drop server.
            return true; // The game's own handling still runs as it would without the mod
        }
    }
}
