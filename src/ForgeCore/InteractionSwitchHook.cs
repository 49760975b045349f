using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace ForgeCore;

/// <summary>
/// Passes every write of the player's interaction switches through the input
/// lease, which decides the value that reaches the game.
/// </summary>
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
        // Indices follow the order of TargetMethods: 0 camera ray, 1 sphere check, and anything
        // else is the ladder setter, 2.
        int which = __originalMethod.Name switch
        {
            "set_CameraRayInteractionEnabled" => 0,
            "set_SphereCheckInteractionEnabled" => 1,
            _ => 2,
        };
        // The setter stores whatever the lease returns, which may differ from the value written.
        value = InputLease.InteractionWritten(which, value);
    }
}
