using System;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeCore;

/// <summary>A player known to the session, owner or replica alike.</summary>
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

    /// <summary>The owner's lookup id, 0 when the agent has no owner.</summary>
    public ulong Lookup { get; }

    public int Slot { get; }

    public bool IsLocal { get; }

    public bool IsBot { get; }

    /// <summary>
    /// Empty when the agent has no owner.
    /// </summary>
    public string Name => Agent.Owner?.NickName ?? "";
}

/// <summary>A player in the session, by lookup id.</summary>
public readonly record struct SessionPlayer(ulong Lookup, bool IsBot, bool IsLocal);

/// <summary>Operate, observe, and describe players.</summary>
public static partial class Players
{
    /// <summary>
    /// A warp that lands within this distance of its target counts as arrived.
    /// </summary>
    public const float WarpTolerance = 0.5f;

    /// <summary>
    /// Cleared on level end and when the last MotionChanged handler is removed.
    /// </summary>
    private static readonly (nint Player, PlayerMotion Motion)[] Seen = new (nint, PlayerMotion)[8];

    private static Action<PlayerAgent, PlayerMotion, PlayerMotion>? _motionChanged;
    private static bool _watching;
    private static Action<SessionPlayer>? _joined;
    private static Action<SessionPlayer>? _left;
    private static PlayerAgent? _local;

    /// <summary>The local player, or null outside a level.</summary>
    public static PlayerAgent? Local
    {
        get
        {
            int frame = Frame.Count;
            // The cached agent is reused only within the same frame and only while its native
            // object still exists.
            if (frame == _localFrame && _local != null && !NativeObjects.Gone(_local)) return _local;
            PlayerAgent? queried = PlayerManager.GetLocalPlayerAgent();
            // A collected agent is cached as null rather than returned.
            _local = queried == null || queried.WasCollected ? null : queried;
            _localFrame = frame;
            return _local;
        }
    }

    /// <summary>Whether another human is in the lobby. Bots don't count.</summary>
    public static bool OtherHumanInLobby()
    {
        if (!SNet.IsInLobby) return false;
        Il2CppSystem.Collections.Generic.List<SNet_Player>? list = SNet.LobbyPlayers;
        if (list == null) return false;
        for (int index = 0; index < list.Count; index++)
        {
            SNet_Player? player = list[index];
            // Null entries are skipped.
            if (player != null && !player.IsLocal && !player.IsBot) return true;
        }
        return false;
    }

    /// <summary>
    /// The camera the player is actually looking through: the current camera
    /// while it is active, else the local player's camera, else
    /// <see cref="UnityEngine.Camera.main"/>.
    /// </summary>
    public static Camera? WorldCamera()
    {
        CameraController current = CameraManager.CurrentCam;
        Camera? camera = current == null || current.WasCollected ? null : current.m_camera;
        // The current camera is used only while active and enabled. The local player's camera
        // below is taken even when disabled.
        if (!NativeObjects.Gone(camera) && camera!.isActiveAndEnabled) return camera;

        FPSCamera? mine = Local?.FPSCamera;
        camera = mine == null || mine.WasCollected ? null : mine.m_camera;
        if (!NativeObjects.Gone(camera)) return camera;

        camera = Camera.main;
        return NativeObjects.Gone(camera) ? null : camera;
    }

    /// <summary>The local player, but only while it is standing alive.</summary>
    public static PlayerAgent? LocalAlive
    {
        get
        {
            PlayerAgent? player = Local;
            return player != null && player.Alive ? player : null;
        }
    }

    /// <summary>Visit every player present in the level.</summary>
    public static void Each(Action<PlayerInfo> visit) => Agents(visit,
        static (visit, agent) => visit(Info(agent)));

    /// <summary>Visit every player present in the level with caller-owned state.</summary>
    public static void Each<TState>(TState state, Action<TState, PlayerInfo> visit) => Agents((state, visit),
        static (pair, agent) => pair.visit(pair.state, Info(agent)));

    /// <summary>Shared iteration for Each and Watch. Skips null and collected agents.</summary>
    private static void Agents<TState>(TState state, Action<TState, PlayerAgent> visit)
    {
        // Null outside a level, so nothing is visited.
        Il2CppSystem.Collections.Generic.List<PlayerAgent>? list = PlayerManager.PlayerAgentsInLevel;
        if (list == null) return;
        for (int index = 0; index < list.Count; index++)
        {
            PlayerAgent? agent = list[index];
            if (agent != null && !agent.WasCollected) visit(state, agent);
        }
    }

    private static PlayerInfo Info(PlayerAgent agent)
    {
        SNet_Player? owner = agent.Owner;
        return new PlayerInfo(
            agent,
            owner == null ? 0UL : owner.Lookup,
            agent.PlayerSlotIndex,
            owner != null && owner.IsLocal,
            owner != null && owner.IsBot);
    }

    /// <summary>A player joined the session, bots included.</summary>
    public static event Action<SessionPlayer>? Joined
    {
        add => _joined += value;
        remove => _joined -= value;
    }

    /// <summary>A player left the session, bots included.</summary>
    public static event Action<SessionPlayer>? Left
    {
        add => _left += value;
        remove => _left -= value;
    }

    /// <summary>
    /// added picks the Joined handlers, otherwise the Left ones.
    /// </summary>
    internal static void NoteSession(SessionPlayer player, bool added) => Log.For("ForgeCore").RaiseEach(added ? _joined : _left, player, "core-player-joined-left-handler-failed",
        added ? "player joined" : "player left");

    /// <summary>What someone is doing with their body. Read-only, for anyone watching or rendering them.</summary>
    public static PlayerMotion Motion(PlayerAgent agent)
    {
        PlayerLocomotion? locomotion = agent == null || agent.WasCollected ? null : agent.Locomotion;
        // Default when the agent is null, collected or has no locomotion.
        return locomotion == null ? default : (PlayerMotion)locomotion.m_currentStateEnum;
    }

    /// <summary>Turn a locally owned body to face a point on the horizontal plane.</summary>
    public static void Face(PlayerAgent agent, Vector3 target)
    {
        // Only a body owned here can be turned.
        if (agent == null || agent.WasCollected || !agent.IsLocallyOwned) return;
        if (agent.FPSCamera == null) return;
        Vector3 toTarget = target - agent.Position;
        // Zeroing y gives a level look direction.
        toTarget.y = 0f;
        // Under 0.01 units away there is no usable direction to normalize.
        if (toTarget.sqrMagnitude > 0.0001f) agent.FPSCamera.SetLookDirection(toTarget.normalized);
    }

    /// <summary>Someone's body changed what it is doing.</summary>
    public static event Action<PlayerAgent, PlayerMotion, PlayerMotion>? MotionChanged
    {
        add
        {
            // The first subscription registers the frame callback and the level-end reset. They
            // stay registered, and Watch returns early while no handler is left.
            _motionChanged += value;
            if (_watching) return;
            _watching = true;
            Frame.OnUpdate("EvtaNix.ForgeCore", Watch);
            GameEvents.LevelEnded += ForgetMotion;
        }
        remove
        {
            _motionChanged -= value;
            // Clearing on the last removal gives a later subscriber empty records.
            if (_motionChanged == null) ForgetMotion();
        }
    }

    private static void ForgetMotion() => Array.Clear(Seen);

    private static void Watch()
    {
        if (_motionChanged == null) return;
        Agents(false, (_, agent) => Observe(agent, agent.PlayerSlotIndex));
    }

    /// <summary>
    /// Raises MotionChanged when the agent's motion differs from what was seen last in its slot. The
    /// first sighting in a slot, or of another agent there, only records the motion. Slots outside
    /// the record are skipped.
    /// </summary>
    private static void Observe(PlayerAgent agent, int slot)
    {
        if ((uint)slot >= (uint)Seen.Length) return;
        PlayerMotion now = Motion(agent);
        (nint player, PlayerMotion before) = Seen[slot];
        Seen[slot] = (agent.Pointer, now);
        if (player != agent.Pointer || before == now) return;
        Log.For("ForgeCore").RaiseEach(_motionChanged, agent, before, now, "core-player-motion-handler-failed",
            "Players.MotionChanged");
    }

    /// <summary>The level's player agent list is readable.</summary>
    public static bool Readable => PlayerManager.PlayerAgentsInLevel != null;

    /// <summary>Players in the level.</summary>
    public static int Count => PlayerManager.PlayerAgentsInLevel?.Count ?? 0;

    /// <summary>The player at an index. Throws if the index is out of range.</summary>
    public static PlayerAgent At(int index) => PlayerManager.PlayerAgentsInLevel[index]!;
    /// <summary>
    /// Starts at -1, so no frame count from zero upward matches before the first query.
    /// </summary>
    private static int _localFrame = -1;

    /// <summary>The body is mine, or a bot I simulate as host.</summary>
    public static bool SimulatedHere(SNet_Player? player) => player != null && (player.IsLocal || (Session.IsHost && player.IsBot));

    /// <summary>
    /// Send <paramref name="agent"/> somewhere: its dimension, a position, a facing.
    /// </summary>
    public static WarpResult Warp(PlayerAgent agent, eDimensionIndex dimension, Vector3 position, Vector3 forward, WarpMode mode)
    {
        bool live = agent != null && !agent.WasCollected;
        bool alive = false, warpable = false, mine = false, sameDimension = false, here = false;
        WarpRefusal refused;

        // The properties behind every gate below are engine reads that can throw
        // on a collected agent, so they are read inside the try.
        if (live)
        {
            try
            {
                alive = agent!.Alive;
                mine = agent.IsLocallyOwned;
                here = mine || SimulatedHere(agent.Owner);
                sameDimension = agent.DimensionIndex == dimension;
                PlayerLocomotion? locomotion = agent.Locomotion;
                Il2CppSystem.Collections.Generic.HashSet<PlayerLocomotion.PLOC_State>? states = agent.m_warpableStates;
                // Warpable only while the current locomotion state is in the agent's own warpable
                // set.
                warpable = locomotion != null && states != null && states.Contains(locomotion.m_currentStateEnum);
            }
            catch (Exception error)
            {
                // A failed read counts as a faulted warp, not as a refusal by a gate.
                return Faulted(error);
            }
        }

        refused = WarpGate.Check(mode, live, Session.IsHost, mine, here, alive, warpable, sameDimension);
        // A refused warp reports NaN error.
        if (refused != WarpRefusal.None) return new WarpResult(false, false, float.NaN, refused);

        try
        {
            // Synced warps go through the sync request; other modes teleport directly and then
            // set the facing.
            if (mode == WarpMode.Synced) agent!.RequestWarpToSync(dimension, position, forward, default);
            else
            {
                agent!.TeleportTo(position);
                FPSCamera? camera = agent.FPSCamera;
                // A zero forward keeps the current facing.
                if (camera != null && !camera.WasCollected && forward != Vector3.zero) camera.SetLookDirection(forward);
            }
        }
        catch (Exception error)
        {
            return Faulted(error);
        }

        // The body is not simulated here, so its position cannot be checked yet. The warp is
        // reported sent but not arrived.
        if (mode == WarpMode.Synced && !here) return new WarpResult(true, false, float.NaN, WarpRefusal.None);

        try
        {
            if (agent!.WasCollected) return new WarpResult(true, false, float.NaN, WarpRefusal.None);
            Transform? transform = agent.transform;
            float error = transform == null ? float.NaN : Vector3.Distance(transform.position, position);
            // NaN compares false, so an unreadable transform reports not arrived. Landing 0.3
            // units off gives arrived with error 0.3.
            return new WarpResult(true, error <= WarpTolerance, float.IsFinite(error) ? error : float.NaN,
                WarpRefusal.None);
        }
        catch (Exception error)
        {
            Log.For("ForgeCore").ErrorOnce("core-reading-players-position-after-warp-failed",
                "Reading a player's position after a warp failed: " + error);
            return new WarpResult(true, false, float.NaN, WarpRefusal.None);
        }
    }

    /// <summary>Logs a faulted warp and reports it as refused.</summary>
    private static WarpResult Faulted(Exception error)
    {
        Log.For("ForgeCore").ErrorOnce("core-player-warp-failed", "A player warp failed: " + error);
        return new WarpResult(false, false, float.NaN, WarpRefusal.Faulted);
    }
}

/// <summary>
/// Players' stats: walk velocity, carry slowdown, jump, stamina and flinch.
/// Multiple sources stack. Each source is removed by disposing what its
/// registration returns.
/// </summary>
public static class PlayerStats
{
    /// <summary>
    /// Each array is replaced, never changed in place, so a loop over the old array is unaffected
    /// by registering or disposing during it.
    /// </summary>
    private static Func<Player.PlayerAgent, UnityEngine.Vector3, UnityEngine.Vector3>[] _walk =
        Array.Empty<Func<Player.PlayerAgent, UnityEngine.Vector3, UnityEngine.Vector3>>();

    private static Func<bool>[] _unslowed = Array.Empty<Func<bool>>();
    private static Func<bool>[] _noFlinch = Array.Empty<Func<bool>>();
    private static Func<Player.PlayerAgent, float>[] _jump =
        Array.Empty<Func<Player.PlayerAgent, float>>();

    private static Func<Player.PlayerAgent, bool>[] _noStamina =
        Array.Empty<Func<Player.PlayerAgent, bool>>();

    public static IDisposable Walk(Func<Player.PlayerAgent, UnityEngine.Vector3, UnityEngine.Vector3> velocity)
    {
        if (velocity == null) throw new ArgumentNullException(nameof(velocity));
        Patches.Ensure("PlayerStats.Walk", typeof(PlayerWalkHook));
        _walk = [.. _walk, velocity];
        // Removes every entry that is this same delegate instance, so an instance registered twice
        // goes with the first dispose.
        return new Subscription(() => _walk = Without(_walk, velocity));
    }

    public static IDisposable CarryUnslowed(Func<bool> unslowed)
    {
        if (unslowed == null) throw new ArgumentNullException(nameof(unslowed));
        // Carry slowdown is read through the walk hook, so it needs the same patch.
        Patches.Ensure("PlayerStats.Walk", typeof(PlayerWalkHook));
        _unslowed = [.. _unslowed, unslowed];
        return new Subscription(() => _unslowed = Without(_unslowed, unslowed));
    }

    public static IDisposable Jump(Func<Player.PlayerAgent, float> speed)
    {
        if (speed == null) throw new ArgumentNullException(nameof(speed));
        // A jump needs both the jump and the rise patches.
        Patches.Ensure("PlayerStats.Jump", typeof(PlayerJumpHook));
        Patches.Ensure("PlayerStats.Rise", typeof(PlayerRiseHook));
        _jump = [.. _jump, speed];
        return new Subscription(() => _jump = Without(_jump, speed));
    }

    public static IDisposable NoStamina(Func<Player.PlayerAgent, bool> free)
    {
        if (free == null) throw new ArgumentNullException(nameof(free));
        Patches.Ensure("PlayerStats.Stamina", typeof(PlayerStaminaHook));
        _noStamina = [.. _noStamina, free];
        return new Subscription(() => _noStamina = Without(_noStamina, free));
    }

    public static IDisposable NoFlinch(Func<bool> calm)
    {
        if (calm == null) throw new ArgumentNullException(nameof(calm));
        Patches.Ensure("PlayerStats.Flinch", typeof(PlayerFlinchHook));
        _noFlinch = [.. _noFlinch, calm];
        return new Subscription(() => _noFlinch = Without(_noFlinch, calm));
    }

    private static T[] Without<T>(T[] sources, T source) where T : class =>
        Array.FindAll(sources, other => !ReferenceEquals(other, source));

    internal static bool Walking => _walk.Length != 0;

    internal static bool Jumping => _jump.Length != 0;

    internal static bool Unslowed() => AnyOf(_unslowed);

    internal static bool Calm() => AnyOf(_noFlinch);

    internal static bool StaminaFree(Player.PlayerAgent owner)
    {
        foreach (Func<Player.PlayerAgent, bool> free in _noStamina)
        {
            // Any source returning true wins. A throwing source is logged and skipped.
            try { if (free(owner)) return true; }
            catch (Exception error) { Failed("stamina", error); }
        }
        return false;
    }

    internal static UnityEngine.Vector3 Walked(Player.PlayerAgent owner, UnityEngine.Vector3 velocity)
    {
        foreach (Func<Player.PlayerAgent, UnityEngine.Vector3, UnityEngine.Vector3> scale in _walk)
        {
            // Sources chain in registration order, each getting the previous result. A throwing
            // source leaves the velocity as it was.
            try { velocity = scale(owner, velocity); }
            catch (Exception error) { Failed("walk", error); }
        }
        return velocity;
    }

    internal static float JumpSpeed(Player.PlayerAgent owner)
    {
        float speed = 1f;
        foreach (Func<Player.PlayerAgent, float> scale in _jump)
        {
            // Factors multiply from 1, so 1.5 and 2 give 3, and no sources give 1. A throwing
            // source counts as 1.
            try { speed *= scale(owner); }
            catch (Exception error) { Failed("jump", error); }
        }
        return speed;
    }

    private static bool AnyOf(Func<bool>[] sources)
    {
        foreach (Func<bool> source in sources)
        {
            try { if (source()) return true; }
            catch (Exception error) { Failed("player stat", error); }
        }
        return false;
    }

    /// <summary>
    /// Every source kind logs under this one key.
    /// </summary>
    private static void Failed(string what, Exception error) => Plugin.Logger.ErrorOnce("core-source-failed",
        "A " + what + " source failed: " + error);
}
