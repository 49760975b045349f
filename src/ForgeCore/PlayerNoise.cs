/*
 * Lets callers make a player seem nearer to or farther from enemies in hibernation detection for
 * as long as they hold a lease. Scale installs the detection hook on first use, records the
 * multiplier in a shared book under the player's global ID, and returns a lease whose Dispose
 * removes that entry. While any lease exists, the hook asks the book for that player's factor,
 * passing whether the current noise is a movement noise, and divides the measured distance by it.
 */
using System;
using Agents;
using Enemies;
using HarmonyLib;
using Player;
using UnityEngine;

namespace ForgeCore;

public sealed class PlayerNoiseLease : IDisposable
{
    internal PlayerNoiseLease(int player, int id, float multiplier, string owner)
    { Player = player; Id = id; Multiplier = multiplier; Owner = owner; }

    internal int Player { get; }
    internal int Id { get; }
    public float Multiplier { get; }
    public string Owner { get; }
    /// <summary>
    /// Reads the book each time, so it turns false once the lease is disposed or the book is
    /// cleared.
    /// </summary>
    public bool Active => PlayerNoise.Held(this);
    public void Dispose() => PlayerNoise.End(this);
}

public static class PlayerNoise
{
    static readonly NoiseScaleBook Book = new(65536);

    public static PlayerNoiseLease Scale(PlayerAgent player, float multiplier, string owner)
    {
        if (player == null) throw new ArgumentNullException(nameof(player));
        Patches.Ensure(nameof(PlayerNoise), typeof(PlayerNoiseHooks));
        Book.Add(player.GlobalID, multiplier, out int id);
        return new PlayerNoiseLease(player.GlobalID, id, multiplier, owner);
    }

    internal static bool Held(PlayerNoiseLease lease) => Book.Has(lease.Player, lease.Id);
    internal static void End(PlayerNoiseLease lease) => Book.Remove(lease.Player, lease.Id);
    internal static void Clear() => Book.Clear();

    // True while anything is being scaled, so the hook stays off otherwise.
    internal static bool Active => Book.Count != 0;

    internal static float Factor(int player, bool movementNoise) => Book.Factor(player, movementNoise);
}

[HarmonyPatch(typeof(EnemyDetection), nameof(EnemyDetection.UpdateDirectionDistanceToTarget_Hibernate))]
internal static class PlayerNoiseHooks
{
    [HarmonyPostfix]
    private static void Postfix(AgentTarget? agentTarget)
    {
        if (!PlayerNoise.Active) return;
        try
        {
            Agents.Agent? target = agentTarget?.m_agent;
            if (target == null) return;
            float factor = PlayerNoise.Factor(target.GlobalID, target.Noise
                is Agent.NoiseType.Walk or Agent.NoiseType.Run or Agent.NoiseType.SlowRun or Agent.NoiseType.Jump or Agent.NoiseType.Crouch);
            if (factor == 1f) return;
            float distance = agentTarget!.m_distance;
            // A factor of 2 turns a distance of 10 into 5, so the player reads as twice as close.
            agentTarget.m_distance = distance / factor;
        }
        catch (System.Exception error) { ForgeCore.Plugin.Logger.ErrorOnce("core-scaling-players-noise-distance-failed", $"Scaling a player's noise distance failed: {error}"); }
    }
}
