/*
 * Callers scale how loud a player is to enemies by taking disposable leases. Each lease is
 * recorded in a NoiseScaleBook under the player's GlobalID and an id the book assigns. A Harmony
 * postfix on the enemy hibernate distance update divides each player target's distance by the
 * factor the book combines for that player. A factor above 1 makes the player seem closer and
 * louder, and a factor below 1 makes them seem farther away.
 */
using System;
using Agents;
using Enemies;
using Player;
using UnityEngine;

namespace ForgeCore;

/// <summary>A player's noise lease. Dispose it to end the lease.</summary>
public sealed class PlayerNoiseLease : IDisposable
{
    internal PlayerNoiseLease(int player, int id, float multiplier, string owner)
    {
        Player = player;
        Id = id;
        Multiplier = multiplier;
        Owner = owner;
    }

    internal int Player { get; }

    internal int Id { get; }

    public float Multiplier { get; }

    public string Owner { get; }

    /// <summary>
    /// This reads the book each time, so it turns false after Dispose or Clear.
    /// </summary>
    public bool Active => PlayerNoise.Held(this);

    public void Dispose() => PlayerNoise.End(this);
}

/// <summary>
/// Scale how far enemies notice the noise a player makes. Below 1 makes
/// you quieter, above 1 louder, 0 is silent. Multiple leases on a player
/// are combined through <see cref="NoiseScaleBook"/>.
/// </summary>
public static class PlayerNoise
{
    private static readonly NoiseScaleBook Book = new(65536);

    /// <summary>Scale noise until the lease disposes.</summary>
    public static PlayerNoiseLease Scale(PlayerAgent player, float multiplier, string owner)
    {
        if (player == null) throw new ArgumentNullException(nameof(player));
        // The noise patch is applied lazily, when the first lease is taken.
        Patches.Ensure("PlayerNoise", typeof(PlayerNoiseHooks));
        // The book assigns the id, and the lease keeps it so End and Held can find the entry
        // again.
        Book.Add(player.GlobalID, multiplier, out int id);
        return new PlayerNoiseLease(player.GlobalID, id, multiplier, owner);
    }

    internal static bool Held(PlayerNoiseLease lease) => Book.Has(lease.Player, lease.Id);

    internal static void End(PlayerNoiseLease lease) => Book.Remove(lease.Player, lease.Id);

    internal static void Clear() => Book.Clear();

    internal static bool Active => Book.Count != 0;

    internal static float Factor(int player, bool movementNoise) => Book.Factor(player, movementNoise);
}

internal static class PlayerNoiseHooks
{
    [HarmonyLib.HarmonyPatch(typeof(EnemyDetection), nameof(EnemyDetection.UpdateDirectionDistanceToTarget_Hibernate))]
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(AgentTarget agentTarget)
    {
        // With no leases held, the hook returns at once and leaves every distance as the game
        // computed it.
        if (!PlayerNoise.Active) return;
        try
        {
            Agent? member = agentTarget?.m_agent;
            if (member == null) return;
            Agent.NoiseType noise = member.Noise;
            // Noise enum values from 2 to 6 inclusive are passed to Factor as movement noise.
            float factor = PlayerNoise.Factor(member.GlobalID, (int)noise is >= 2 and <= 6);
            if (factor == 1f) return;
            float distance = agentTarget!.m_distance;
            // A distance of 20 with factor 2 becomes 10, and with factor 0.5 becomes 40. A factor
            // of 0 gives an infinite distance.
            agentTarget.m_distance = distance / factor;
        }
        catch (Exception error) { Plugin.Logger.ErrorOnce("core-scaling-players-noise-distance-failed", "Scaling a player's noise distance failed: " + error); }
    }
}
