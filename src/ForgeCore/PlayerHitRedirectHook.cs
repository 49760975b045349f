using System;
using Agents;
using HarmonyLib;

namespace ForgeCore;

/// <summary>Runs every registered redirect on a player's incoming damage, before the game takes it.</summary>
/// <remarks>
/// At the first priority, so other prefixes on the same method see the redirected damage. A redirect
/// that throws is logged once and the damage is left as it was.
/// </remarks>
internal static class PlayerHitRedirectHook
{
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.OnIncomingDamage))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Redirect(Dam_PlayerDamageBase __instance, ref float damage, Agent sourceAgent)
    {
        // Damage is assigned only when the whole chain returns, so a throw partway also discards
        // earlier redirects' results.
        try { damage = PlayerHits.RedirectDamage(__instance, damage, sourceAgent); }
        catch (Exception fault) { Plugin.Logger.ErrorOnce("core-player-hit-redirect-failed", $"A player hit redirect failed: {fault}"); }
    }
}
