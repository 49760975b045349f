using System.Collections.Generic;
using System.Linq;
using Agents;
using Enemies;
using HarmonyLib;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// Puppets of characters: an enemy, or a player that is not the local one.
/// </summary>
public static class Puppets
{
    // A player puppet is told apart by its agent pointer.
    internal static readonly HashSet<nint> HeldPlayers = new();

    /// <summary>Whether <paramref name="enemy"/> is held as a puppet.</summary>
    public static bool IsPuppet(EnemyAgent enemy) =>
        PuppetAttackHook.Held.Count > 0 && enemy != null && PuppetAttackHook.Held.Contains(enemy.Pointer);

    /// <summary>Whether <paramref name="player"/> is held as a puppet.</summary>
    public static bool IsPuppet(PlayerAgent player) =>
        HeldPlayers.Count > 0 && player != null && HeldPlayers.Contains(player.Pointer);

    /// <summary>Whether puppets are playing back.</summary>
    public static bool Playback { get; set; }

    /// <summary>
    /// A puppet of <paramref name="enemy"/>; null when it is gone, dead, or has no AI or animator.
    /// </summary>
    public static EnemyPuppet Enemy(EnemyAgent enemy, string owner)
    {
        // Gone is checked first so the later member reads never touch a destroyed native object.
        if (NativeObjects.Gone(enemy) || !enemy.Alive || enemy.AI == null || enemy.Anim == null)
        {
            return null;
        }
        return new EnemyPuppet(enemy, owner);
    }

    /// <summary>
    /// Empty player slots given over to bots, at most <paramref name="count"/>; how many were
    /// given over.
    /// </summary>
    public static int OpenBotSlots(int count)
    {
        var opened = 0;
        var slots = SNet.Slots.PlayerSlots;
        // The loop stops once count slots are opened, so a count of zero or less opens none.
        for (var slot = 0; slot < slots.Length && opened < count; slot++)
        {
            // Occupied slots are skipped. A slot counts only when the game accepts the forced-bot
            // permission, so the result can be below count.
            if (SNet.Slots.GetPlayerInSlot(slot) == null
                && SNet.Slots.SetSlotPermission(slot, SNet_PlayerSlotManager.SlotPermission.ForcedBot))
            {
                opened++;
            }
        }
        return opened;
    }

    /// <summary>
    /// A puppet of a player on <paramref name="agent"/>; null when it is gone, has no locomotion
    /// or is the local player's own.
    /// </summary>
    public static PlayerPuppet Player(PlayerAgent agent, string owner)
    {
        // The local player's own agent never gets a puppet.
        if (NativeObjects.Gone(agent) || agent.Locomotion == null || agent.IsLocallyOwned)
        {
            return null;
        }
        return new PlayerPuppet(agent, owner);
    }
}
