/*
 * Prefix on the three PlayerInteraction interaction setters that routes each written value through
 * InputLease, so a switch a claim holds off stays false while the game's write is remembered.
 */
using System.Reflection;
using HarmonyLib;

namespace ForgeCore;

[HarmonyPatch]
internal static class InteractionSwitchHook
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.PropertySetter(typeof(PlayerInteraction), nameof(PlayerInteraction.CameraRayInteractionEnabled));
        yield return AccessTools.PropertySetter(typeof(PlayerInteraction), nameof(PlayerInteraction.SphereCheckInteractionEnabled));
        yield return AccessTools.PropertySetter(typeof(PlayerInteraction), nameof(PlayerInteraction.LadderInteractionEnabled));
    }

    [HarmonyPrefix]
    private static void Before(MethodBase __originalMethod, ref bool value)
    {
        // Indexes match InputLease's Read and Write order; the ladder setter falls to 2.
        var index = __originalMethod.Name switch
        {
            "set_CameraRayInteractionEnabled" => 0,
            "set_SphereCheckInteractionEnabled" => 1,
            _ => 2,
        };
        // Replaces the value by ref; InputLease's own writes pass unchanged.
        value = InputLease.InteractionWritten(index, value);
    }
}
