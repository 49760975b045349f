using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Player;

namespace ForgeCore;

/// <summary>
/// Raises <see cref="GameHooks.SupplyGiven"/> when one player gives another health, ammunition or disinfection.
/// A supply that comes from no player, or that players give themselves, is not a gift and raises nothing.
/// </summary>
[HarmonyPatch]
internal static class SupplyGivenHook
{
    /// <summary>
    /// The receiving agent's give methods. Each takes the giving player first and the fractions after it, so the
    /// arguments are read by position.
    /// </summary>
    private static readonly string[] Methods = { nameof(PlayerAgent.GiveHealth), nameof(PlayerAgent.GiveAmmoRel), nameof(PlayerAgent.GiveDisinfection) };

    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var name in Methods) yield return AccessTools.DeclaredMethod(typeof(PlayerAgent), name) ?? throw new MissingMethodException(nameof(PlayerAgent), name);
    }

    /// <summary>The gift a give call makes, or null when it is not one player giving another.</summary>
    internal static SupplyGift? Gift(PlayerAgent receiver, MethodBase method, object[] args)
    {
        if (args.Length < 2 || args[0] is not PlayerAgent giver || NativeObjects.Same(giver, receiver)) return null;
        var kind = method.Name switch
        {
            nameof(PlayerAgent.GiveHealth) => SupplyKind.Health,
            nameof(PlayerAgent.GiveAmmoRel) => SupplyKind.Ammunition,
            _ => SupplyKind.Disinfection,
        };
        // Ammunition comes in three fractions (standard, special, class); the gift carries the largest.
        var amount = 0f;
        for (var i = 1; i < args.Length; i++) if (args[i] is float fraction) amount = Math.Max(amount, fraction);
        return new SupplyGift(giver, receiver, kind, amount);
    }

    /// <summary>
    /// The gift is read once and carried through __state, so the after and fault handlers get the one the
    /// before handlers saw; a call that is no gift reaches none of them.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(PlayerAgent __instance, MethodBase __originalMethod, object[] __args, out SupplyGift? __state)
    {
        __state = Gift(__instance, __originalMethod, __args);
        if (__state is { } gift) GameHooks.SupplyGiven.RunBefore(gift);
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void After(SupplyGift? __state, bool __runOriginal)
    {
        if (__state is { } gift) GameHooks.SupplyGiven.RunAfter(gift, __runOriginal);
    }

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, SupplyGift? __state)
    {
        if (__exception != null && __state is { } gift) GameHooks.SupplyGiven.RunFaulted(gift, __exception);
        return __exception;
    }
}
