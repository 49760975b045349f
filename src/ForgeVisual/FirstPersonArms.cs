using System;
using System.Collections.Generic;
using Player;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// The local player's first-person arms, bound for joint clips (<see cref="Models.BindFirstPersonArms"/>):
/// a <see cref="JointPlayer"/> on the arms' animator, bound as arms only. When the game builds the
/// arms anew, the player is bound again to the new ones (what was playing stops).
/// </summary>
public sealed class FirstPersonArms
{
    private static readonly List<FirstPersonArms> All = new();

    private readonly PlayerAgent _agent;
    private Animator _arms;

    private FirstPersonArms(PlayerAgent agent, Animator arms, JointPlayer player)
    {
        _agent = agent;
        _arms = arms;
        Player = player;
    }

    /// <summary>Plays clips on the arms; a new one after the game built the arms anew.</summary>
    public JointPlayer Player { get; private set; }

    /// <summary>The agent's arms, bound once: a second call gives the same.</summary>
    /// <exception cref="InvalidOperationException">The agent has no first-person arms (yet), or
    /// they cannot be bound.</exception>
    internal static FirstPersonArms Build(PlayerAgent agent)
    {
        foreach (var bound in All)
            if (bound._agent.Pointer == agent.Pointer) return bound;
        var arms = Arms(agent)
            ?? throw new InvalidOperationException("The player has no first-person arms yet.");
        var player = Bind(arms)
            ?? throw new InvalidOperationException("The player's first-person arms cannot take joint clips.");
        var built = new FirstPersonArms(agent, arms, player);
        All.Add(built);
        return built;
    }

    /// <summary>Whether the agent has first-person arms with a humanoid animator to bind.</summary>
    internal static bool Ready(PlayerAgent agent) => Arms(agent) != null;

    /// <summary>Drops the arms of agents that are gone, and binds again those whose arms the game
    /// built anew.</summary>
    internal static void TickAll()
    {
        for (var i = All.Count - 1; i >= 0; i--)
        {
            var bound = All[i];
            if (bound._agent == null || bound._agent.WasCollected)
            {
                bound.Player.Stop();
                All.RemoveAt(i);
                continue;
            }
            if (bound._arms != null && !bound._arms.WasCollected) continue;
            var arms = Arms(bound._agent);
            if (arms == null) continue;
            var player = Bind(arms);
            if (player == null) continue;
            bound._arms = arms;
            bound.Player = player;
        }
    }

    /// <summary>Stops what plays on every bound arms and forgets them (the level ended).</summary>
    internal static void StopAll()
    {
        foreach (var bound in All) bound.Player.Stop();
        All.Clear();
    }

    private static Animator Arms(PlayerAgent agent)
    {
        var holder = agent.FPItemHolder;
        var body = holder == null ? null : holder.FPSArms;
        var animator = body == null ? null : body.m_anim;
        return animator != null && animator.isHuman ? animator : null;
    }

    private static JointPlayer Bind(Animator arms) =>
        JointPlayer.Bind(arms, _ => IkPause.None, "first-person arms", out _, RigShape.Arms);
}
