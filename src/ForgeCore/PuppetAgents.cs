/*
 * Two Harmony prefixes skip vanilla methods for agents held as puppets, each keyed by native
 * pointers in its own static set. The movement hook skips synced movement for a player locomotion
 * whose pointer PlayerPuppet added on taking hold and removes on Dispose. The attack hook skips
 * the listed enemy ability attacks whose owner's pointer is in its set. A prefix that returns
 * false stops the original from running.
 */
namespace ForgeCore;

using Agents;
using Enemies;
using Gear;
using Globals;
using HarmonyLib;
using Player;
using UnityEngine;

/// <summary>
///   Keeps vanilla's synced movement from moving the players held as puppets.
/// </summary>
[HarmonyPatch(typeof(PlayerLocomotion), nameof(PlayerLocomotion.UpdateMovementFromSync))]
internal static class PuppetMovementHook
{
    /// <summary>
    /// Returning false skips the original, so synced movement cannot override the position the
    /// puppet sets itself.
    /// </summary>
    private static bool Prefix(PlayerLocomotion __instance)
        => !Held.Contains(__instance.Pointer);

    /// <summary>Locomotion components of held players.</summary>
    internal static readonly HashSet<nint> Held = new();
}

/// <summary>
///   Keeps held enemies from firing their attack abilities.
/// </summary>
[HarmonyPatch]
internal static class PuppetAttackHook
{
    /// <summary>
    /// Harmony patches every method yielded here with the one Prefix; the Attack overloads are told
    /// apart by their parameter types.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(EAB_ProjectileShooter), nameof(EAB_ProjectileShooter.FireBurst));
        yield return AccessTools.Method(typeof(EAB_MovingEnemeyTentacle), nameof(EAB_MovingEnemeyTentacle.Attack), new[] { typeof(Agent) });
        yield return AccessTools.Method(typeof(EAB_MovingEnemeyTentacle), nameof(EAB_MovingEnemeyTentacle.Attack), new[] { typeof(Vector3) });
        yield return AccessTools.Method(typeof(EAB_MovingEnemyTentacleMultiple), nameof(EAB_MovingEnemyTentacleMultiple.Attack), new[] { typeof(int), typeof(Agent), typeof(int) });
        yield return AccessTools.Method(typeof(EAB_MovingEnemyTentacleMultiple), nameof(EAB_MovingEnemyTentacleMultiple.Attack), new[] { typeof(int), typeof(Vector3), typeof(int) });
    }

    /// <summary>
    /// The empty-set check comes first, so with no held enemies the owner is never read; an ability
    /// without an owner is never blocked.
    /// </summary>
    private static bool Prefix(EnemyAbility __instance)
        => Held.Count == 0 || __instance.m_owner is not { } owner || !Held.Contains(owner.Pointer);

    /// <summary>Enemy instances of held enemies.</summary>
    internal static readonly HashSet<nint> Held = new();
}
