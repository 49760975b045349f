using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Player;
using Agents;
using SNetwork;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForgeCore;

public readonly struct PlayerInfo
{
    public PlayerInfo(PlayerAgent agent, ulong lookup, int slot, bool isLocal, bool isBot)
    {
        Agent = agent;
        Lookup = lookup;
        Slot = slot;
        IsLocal = isLocal;
        IsBot = isBot;
    }

    public PlayerAgent Agent { get; }
    public ulong Lookup { get; }
    public int Slot { get; }
    public bool IsLocal { get; }
    public bool IsBot { get; }
    public string Name => Agent.Owner?.NickName ?? "";
}

// Plain data about who is in the lobby, kept free of the game's player types.
public readonly record struct SessionPlayer(ulong Lookup, bool IsBot, bool IsLocal);

public static class Players
{
    public const float WarpTolerance = 0.5f;

    // Visits every player in the level, bots included.
    public static void Each(Action<PlayerInfo> visit)
    {
        var agents = PlayerManager.PlayerAgentsInLevel;
        if (agents is null) return;
        for (int i = 0; i < agents.Count; i++)
        {
            PlayerAgent? agent = agents[i];
            if (agent == null || agent.WasCollected) continue;
            SNet_Player? owner = agent.Owner;
            // A player without an owner gets Lookup 0 and is treated as neither local nor a bot.
            visit(new PlayerInfo(agent, owner == null ? 0UL : owner.Lookup, agent.PlayerSlotIndex, owner != null && owner.IsLocal, owner != null && owner.IsBot));
        }
    }

    /// <summary>
    /// Passing state through lets callers use a static lambda and avoid allocating a closure on
    /// every call.
    /// </summary>
    public static void Each<TState>(TState state, Action<TState, PlayerInfo> visit)
    {
        var agents = PlayerManager.PlayerAgentsInLevel;
        if (agents is null) return;
        for (int i = 0; i < agents.Count; i++)
        {
            PlayerAgent? agent = agents[i];
            if (agent == null || agent.WasCollected) continue;
            SNet_Player? owner = agent.Owner;
            visit(state, new PlayerInfo(agent, owner == null ? 0UL : owner.Lookup, agent.PlayerSlotIndex, owner != null && owner.IsLocal, owner != null && owner.IsBot));
        }
    }

    // Who joined and who left the session.
    public static event Action<SessionPlayer>? Joined, Left;

    internal static void NoteSession(SessionPlayer player, bool added)
    {
        Action<SessionPlayer>? handlers = added ? Joined : Left;
        if (handlers is null) return;
        // Each handler is called separately, so one that throws does not stop the rest.
        foreach (Delegate handler in handlers.GetInvocationList())
        {
            try { ((Action<SessionPlayer>)handler)(player); }
            catch (System.Exception error) { ForgeCore.Log.For(nameof(ForgeCore)).ErrorOnce("core-player-joined-left-handler-failed", $"A player {(added ? "joined" : "left")} handler failed: {error}"); }
        }
    }

    // The last movement state seen for each player.
    static readonly Dictionary<nint, PlayerMotion> Seen = new();

    /// <summary>
    /// Cached so the per-frame Watch does not allocate a new delegate each frame.
    /// </summary>
    static readonly Action<PlayerInfo> ObserveMotion = static info => Observe(info.Agent);

    // Where a player's movement stands right now.
    public static PlayerMotion Motion(PlayerAgent agent) =>
        agent is not null && !agent.WasCollected && agent.Locomotion is { } locomotion ? locomotion.m_currentStateEnum : PlayerMotion.Empty;

    // Point a locally owned player's camera toward a place in the world, along the
    // flat direction from where the body stands.
    public static void Face(PlayerAgent agent, Vector3 target)
    {
        if (agent == null || agent.WasCollected || !agent.IsLocallyOwned || agent.FPSCamera == null) return;
        // Height is dropped, so only the heading turns. A target within 0.01 units horizontally,
        // such as one straight above, leaves the camera as it is.
        Vector3 look = target - agent.Position; look.y = 0f;
        if (look.sqrMagnitude > 1e-4f) agent.FPSCamera.SetLookDirection(look.normalized);
    }

    // Raised when a player changes the state they are moving in. Watched every
    // frame once anyone subscribes.
    public static event Action<PlayerAgent, PlayerMotion, PlayerMotion>? MotionChanged
    {
        // The frame hook and the level-end clear are registered only once and stay registered.
        // Watch returns early while no one is subscribed. Clearing at level end keeps native
        // pointers from one level from being compared with agents in the next.
        add { _motionChanged += value; if (_watching) return; _watching = true; Frame.OnUpdate("EvtaNix.ForgeCore", Watch); GameEvents.LevelEnded += Seen.Clear; }
        // When the last handler leaves, the history is dropped, so a later subscriber starts fresh
        // instead of getting a change against an old state.
        remove { _motionChanged -= value; if (_motionChanged is null) Seen.Clear(); }
    }
    static Action<PlayerAgent, PlayerMotion, PlayerMotion>? _motionChanged;
    static bool _watching;

    static void Watch()
    {
        if (_motionChanged is null) return;
        Each(ObserveMotion);
    }

    static void Observe(PlayerAgent? agent)
    {
        PlayerMotion now = Motion(agent!);
        // The first sighting of a player only records their state and raises nothing. Players are
        // keyed by native pointer.
        if (!Seen.TryGetValue(agent!.Pointer, out PlayerMotion before)) { Seen[agent.Pointer] = now; return; }
        if (before == now) return;
        Seen[agent.Pointer] = now;
        try { _motionChanged?.Invoke(agent, before, now); }
        catch (Exception error) { ForgeCore.Log.For(nameof(ForgeCore)).ErrorOnce("core-player-motion-handler-failed", $"A player motion handler failed: {error}"); }
    }

    // Whether the game's player list exists right now.
    public static bool Readable => PlayerManager.PlayerAgentsInLevel is not null;

    public static int Count => PlayerManager.PlayerAgentsInLevel?.Count ?? 0;

    /// <summary>
    /// Throws when the list is missing or the index is out of range, so check Readable and Count
    /// first.
    /// </summary>
    public static PlayerAgent? At(int index) => PlayerManager.PlayerAgentsInLevel![index];

    public static PlayerAgent? Local
    {
        get
        {
            PlayerAgent? agent = PlayerManager.GetLocalPlayerAgent();
            return agent != null && !agent.WasCollected ? agent : null;
        }
    }

    // The scene camera first, then the local player's camera, then the main camera.
    public static Camera? WorldCamera()
    {
        CameraController? scene = CameraManager.CurrentCam;
        Camera? camera = scene == null || scene.WasCollected ? null : scene.m_camera;
        // Only the scene camera also has to be active and enabled. The fallbacks only have to
        // still exist.
        if (!NativeObjects.Gone(camera) && camera!.isActiveAndEnabled) return camera;
        FPSCamera? player = Local?.FPSCamera;
        camera = player == null || player.WasCollected ? null : player.m_camera;
        if (!NativeObjects.Gone(camera)) return camera;
        camera = Camera.main;
        if (!NativeObjects.Gone(camera)) return camera;
        return null;
    }

    public static PlayerAgent? LocalAlive
    {
        get
        {
            var local = Local;
            return local != null && local!.Alive ? local : null;
        }
    }

    // Move a player to a chosen spot once the warp gate allows it. Nothing is moved
    // when the player's state cannot be read.
    public static WarpResult Warp(PlayerAgent agent, eDimensionIndex dimension, Vector3 position, Vector3 forward, WarpMode mode)
    {
        // Every read below is guarded. A throw from the game reports Faulted before anything has
        // moved.
        bool readable = agent != null && !agent.WasCollected;
        bool alive = false, warpable = false, locallyOwned = false, atDestination = false;
        if (readable)
        {
            try
            {
                alive = agent.Alive;
                locallyOwned = agent.IsLocallyOwned;
                atDestination = agent.DimensionIndex == dimension;
                var locomotion = agent.Locomotion;
                var states = agent.m_warpableStates;
                warpable = locomotion != null && states is not null && states.Contains(locomotion.m_currentStateEnum);
            }
            catch (Exception error) { return Faulted(error); }
        }

        WarpRefusal refusal = WarpGate.Check(mode, readable, Session.IsHost, locallyOwned, alive, warpable, atDestination);
        // A refused warp reports neither moved nor arrived, with a NaN distance.
        if (refusal != WarpRefusal.None) return new WarpResult(false, false, float.NaN, refusal);

        // Visual: the game's synced warp to the destination dimension.
        // Otherwise: teleport the body and turn the camera toward forward.
        try
        {
            if (mode == WarpMode.Visual)
                agent!.RequestWarpToSync(dimension, position, forward, PlayerAgent.WarpOptions.None);
            else
            {
                agent!.TeleportTo(position);
                FPSCamera? camera = agent.FPSCamera;
                // A zero forward leaves the camera where it points.
                if (camera != null && !camera.WasCollected && forward != Vector3.zero) camera.SetLookDirection(forward);
            }
        }
        catch (Exception error) { return Faulted(error); }

        // Read the post-warp distance inside its own try, so a stray exception
        // does not report the warp as failed after the body already moved.
        try
        {
            // The body moved, but a collected agent cannot be measured, so the warp counts as done
            // but not arrived.
            if (agent!.WasCollected) return new WarpResult(true, false, float.NaN, WarpRefusal.None);
            var transform = agent!.transform;
            float distance = transform == null ? float.NaN : Vector3.Distance(transform.position, position);
            // Arrived means within 0.5 units. A distance of 0.3 arrives, while 0.7 or NaN does
            // not.
            return new WarpResult(true, distance <= WarpTolerance, float.IsFinite(distance) ? distance : float.NaN, WarpRefusal.None);
        }
        catch (Exception error)
        {
            ForgeCore.Log.For(nameof(ForgeCore)).ErrorOnce("core-reading-players-position-after-warp-failed", $"Reading a player's position after a warp failed: {error}");
            return new WarpResult(true, false, float.NaN, WarpRefusal.None);
        }
    }

    private static WarpResult Faulted(Exception error)
    {
        ForgeCore.Log.For(nameof(ForgeCore)).ErrorOnce("core-player-warp-failed", $"A player warp failed: {error}");
        return new WarpResult(false, false, float.NaN, WarpRefusal.Faulted);
    }
}
