using System.Linq;
using BepInEx.Unity.IL2CPP.Utils;
using ForgeCore;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeAudio;

/// <summary>Everything the play path reads from the game, read once a frame.</summary>
internal static class GameContext
{
    public static bool HasListener;        // nothing is audible without one
    public static bool InLevel, Reloading; // checkpoint recall still rebuilding
    public static Vector3 Ear, Right, EarVelocity; // as of this frame
    static Vector3 _previousEar;       // the listener's position at the last reading
    static double _previousEarTime;    // the play clock at the last reading
    static bool _hadEar;               // there is a reading to difference against
    public static int Dimension;        // the ear's dimension
    public static double Now;           // this frame's play time
    public static float Master, Sfx, Music, Dialogue;
    public static bool MuteBackground, Focused;
    public static bool SlidersRead;     // the settings could be read at all
    static bool _hadLevel, _settingsError, _wasReloading, _levelEnded, _checkpointReloaded;
    // Refresh the settings often enough for an in-game slider, never once per play.
    static double _nextSliders;
    static bool _idleSettled;

    // ForgeCore's level-end and checkpoint events are latched here and acted on in the next refresh.
    public static void Subscribe()
    {
        GameEvents.LevelEnded += OnLevelEnded;
        GameEvents.CheckpointReloaded += OnCheckpointReloaded;
    }

    static void OnLevelEnded() => _levelEnded = true;
    static void OnCheckpointReloaded() => _checkpointReloaded = true;

    /// <summary>The game's own volume settings, read through CellSettingsManager.SettingsData.Audio.
    /// When they cannot be read, every category is muted.</summary>
    static void ReadSliders()
    {
        try
        {
            var audio = CellSettingsManager.SettingsData?.Audio;
            if (audio?.MasterVolume == null || audio.SFXVolume == null || audio.MusicVolume == null
                || audio.DialogVolume == null || audio.MuteInBackground == null)
                throw new InvalidOperationException("Game audio settings are not loaded.");
            Master = audio.MasterVolume.Value; Sfx = audio.SFXVolume.Value;
            Music = audio.MusicVolume.Value; Dialogue = audio.DialogVolume.Value;
            MuteBackground = audio.MuteInBackground.Value;
            if (!float.IsFinite(Master) || !float.IsFinite(Sfx) || !float.IsFinite(Music)
                || !float.IsFinite(Dialogue)) throw new InvalidOperationException("Game audio settings are non-finite.");
            _settingsError = false; SlidersRead = true;
        }
        catch (Exception e)
        {
            // Zero volumes mute the kit. The report is made once per run of failures, and a later
            // successful read re-arms it.
            SlidersRead = false; Master = Sfx = Music = Dialogue = 0;
            if (!_settingsError) AudioLog.Report(AudioError.EnvironmentUnavailable, "Game volume unreadable; kit muted: " + e);
            _settingsError = true;
        }
    }

    /// <summary>Once per frame: the level state, the settings and the ear.</summary>
    public static void Refresh()
    {
        Now = AudioClock.Now;
        Focused = Application.isFocused;
        // _nextSliders starts at zero, so the first refresh reads the settings; after that they
        // are read at most every 0.25 s of play time.
        if (Now >= _nextSliders) { _nextSliders = Now + 0.25; ReadSliders(); }
        InLevel = GameEventSources.InLevel;
        Reloading = InLevel && Checkpoint.Recalling;
        // Both latches are taken and cleared together, so each event acts once; one raised after
        // this line waits for the next refresh.
        var levelEnded = _levelEnded; _levelEnded = false; var checkpointReloaded = _checkpointReloaded; _checkpointReloaded = false;
        if (_hadLevel && (!InLevel || levelEnded))
        {
            // Assets must have no live voice when a level unloads them; checkpoint
            // recall has its own rebuild barrier and is deliberately not a level exit.
            Engine.Clear(EndReason.LevelExit);
            foreach (var library in Assets.Loaded) library.ResetPrewarm();
            BodySounds.Clear();
            WeaponActions.Clear();
        }
        // Voices are cleared on the checkpoint event or on the first frame of a recall, not on
        // every frame the recall lasts.
        if (checkpointReloaded || (Reloading && !_wasReloading)) Engine.Clear(EndReason.CheckpointReload);
        var levelChanged = (_hadLevel != InLevel) || levelEnded;
        _wasReloading = Reloading;
        _hadLevel = InLevel;
        if (!InLevel && !levelChanged && _idleSettled)
        {
            // Out of a level the result does not change once settled; a level change
            // always forces the camera read.
            HasListener = false; _hadEar = false; EarVelocity = Vector3.zero;
            return;
        }
        // The first frame out of a level still runs in full and clears the listener; only the
        // frames after it take the early return.
        _idleSettled = !InLevel;
        var player = Players.Local;
        var camera = Players.WorldCamera();
        ListenerOutput.Refresh(camera, Focused, levelChanged);
        HasListener = ListenerOutput.Present && ListenerOutput.Active(camera) && InLevel && !Reloading;
        // Dropping _hadEar makes the first reading after a gap report zero velocity instead of a
        // jump across the gap.
        if (!HasListener) { _hadEar = false; EarVelocity = Vector3.zero; }
        if (HasListener)
        {
            var transform = camera.transform;
            Ear = transform.position;
            Right = transform.right;
            var dt = Now - _previousEarTime;
            // For example, 0.1 m moved over 0.02 s gives 5 m/s; a gap under 1 ms or over 0.5 s
            // gives zero, so a stall or a repeated frame makes no spike.
            EarVelocity = _hadEar && dt > 0.001 && dt < 0.5 ? (Ear - _previousEar) / (float)dt : Vector3.zero;
            _previousEar = Ear;
            _previousEarTime = Now;
            _hadEar = true;
            ReadDimension(player, camera);
        }
    }

    static void ReadDimension(Player.PlayerAgent player, Camera camera)
    {
        // The local player owns the screen the listener is drawing: its own dimension is
        // the ear's. Follow them only from outside it — a free camera, a spectated teammate.
        bool own = player != null && !player.WasCollected && player.Alive
            && player.FPSCamera is { WasCollected: false, m_camera.Pointer: var cam }
            && cam == camera.Pointer;
        // The local player's own dimension is read every frame; only the followed case below is
        // throttled.
        if (own) { Dimension = (int)player.DimensionIndex; return; }
        // Between lookups Dimension keeps its last value.
        if (Now >= _nextDimension)
        {
            _nextDimension = Now + 0.25;
            Dimension = Followed(Ear) ?? DimensionAt(Ear);
        }
    }

    static Vector3 _followedEar;
    static int _followedDimension;
    static double _nextDimension;

    // Cached so the scan over the players allocates no closure per frame.
    static readonly System.Action<PlayerInfo> FollowCheck = (PlayerInfo info) =>
    {
        // 4 is a squared distance, so this means within 2 m; only the first match is kept.
        if (_followedDimension < 0 && (info.Agent.EyePosition - _followedEar).sqrMagnitude < 4f)
            _followedDimension = (int)info.Agent.DimensionIndex;
    };

    /// <summary>The player whose screen is the ear, if one is that close.</summary>
    static int? Followed(Vector3 ear)
    {
        // -1 marks that no player was found.
        _followedEar = ear; _followedDimension = -1;
        Players.Each(FollowCheck);
        return _followedDimension >= 0 ? _followedDimension : null;
    }

    /// <summary>A point's dimension: its own course node's, else the ear's — or, when asked,
    /// the local player's.</summary>
    public static int DimensionAt(Vector3 position, bool preferLocalPlayer = false)
    {
        // Out of a level no course lookup is made.
        if (!InLevel) return Dimension;
        int fallback = Dimension;
        if (preferLocalPlayer)
        {
            var local = Players.Local;
            if (local is not null && !local.WasCollected) fallback = (int)local.DimensionIndex;
        }
        return Level.CourseNodeAt(position, 1f, out _, out int dimension, fallback)
            ? dimension : fallback;
    }

    /// <summary>The volume of one category, mixed with the game's own sliders.</summary>
    public static float Volume(AudioCategory category) =>
        CategoryVolume.Map(category, Master, Sfx, Music, Dialogue, MuteBackground, Focused,
            KitMaster, KitVolume[(int)category]);

    public static float KitMaster = 1;
    /// <summary>
    /// One slot per category, indexed by (int)AudioCategory; each is full gain until
    /// Plugin.ReadVolumes runs.
    /// </summary>
    public static readonly float[] KitVolume = Enumerable.Repeat(1f, 9).ToArray();

    /// <summary>
    /// A reused buffer, so occlusion queries allocate nothing; at most 16 hits are seen per ray.
    /// </summary>
    static readonly Il2CppStructArray<RaycastHit> OcclusionHits = new(16);

    /// <summary>Whether solid geometry lies between the ear and a source.</summary>
    public static bool Occluded(Vector3 source, Transform ownTarget)
    {
        var to = source - Ear;
        float distance = to.magnitude;
        // A source within 0.15 m of the ear is never occluded.
        if (distance <= 0.15f) return false;
        // World and explosion-blocker layers divide rooms; agents and enemies are occupants
        // rather than dividers. A hit on the owner's own hierarchy does not count.
        int mask = (LayerManager.MASK_WORLD | LayerManager.MASK_EXPLOSION_BLOCKERS) & ~(LayerManager.MASK_AGENT | LayerManager.MASK_ENEMY);
        // The ray stops 0.1 m short of the source, so the surface the source sits on does not
        // count as a hit.
        int hits = Physics.RaycastNonAlloc(Ear, to.normalized, OcclusionHits, distance - 0.1f, mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits; i++)
        {
            var collider = OcclusionHits[i].collider;
            if (collider == null || collider.WasCollected) continue;
            var hit = collider.transform;
            // Skipped are hits inside the owner and hits on any transform the owner is nested
            // under.
            if (ownTarget != null && !ownTarget.WasCollected && (hit.IsChildOf(ownTarget) || ownTarget.IsChildOf(hit))) continue;
            return true;
        }
        // When every hit was skipped but the buffer was full, unseen hits may lie beyond it, so
        // the source is treated as occluded.
        return hits == OcclusionHits.Length;
    }
}
