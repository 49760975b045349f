using ForgeCore;
using UnityEngine;

namespace ForgeAudio;

/// <summary>Plays a player makes as their own (PlayOptions.IsSelf) are sent to the other players
/// over the kit's net channel, and played there as another player's (the cue's "other" place).
/// Libraries and cues are known by their keys; a library or cue whose key collides with another
/// plays locally only.</summary>
internal static class SyncPlays
{
    private static readonly Dictionary<ulong, AudioLibrary> Libraries = new();
    private static NetEvent<SyncedPlay>? _plays;

    /// <summary>Opens the channel. Without ForgeCore's network the plays stay local.</summary>
    internal static void Open()
    {
        if (_plays != null) return;
        try
        {
            _plays = Net.Open(Plugin.Channel).Event<SyncedPlay>("play", Received, NetDelivery.Lossy);
        }
        catch (Exception e)
        {
            AudioLog.Report("sync-open", AudioError.EnvironmentUnavailable, "Sounds are not played for other players (the network could not be opened): " + e.Message);
        }
    }

    internal static void Register(AudioLibrary library)
    {
        if (Libraries.TryGetValue(library.Key, out var taken) && taken != library)
        {
            AudioLog.Report(AudioError.InvalidSettings,
                $"libraries '{taken.Identity}' and '{library.Identity}' have the same network name; '{library.Identity}' is not played for other players.");
            return;
        }

        Libraries[library.Key] = library;
    }

    internal static void Forget(AudioLibrary library)
    {
        if (Libraries.TryGetValue(library.Key, out var known) && known == library) Libraries.Remove(library.Key);
    }

    /// <summary>Sends a play to every other player: where the caller played it, with the values
    /// chosen here, so every player hears the same take.</summary>
    internal static void Send(CueHandle cue, EmitterKind kind, Vector3 position, PlayRequest request)
    {
        var library = cue.Library;
        if (_plays == null || !Libraries.TryGetValue(library.Key, out var known) || known != library) return;
        var key = SyncKey.Of(cue.Definition.Name);
        if (!library.CueKeys.TryGetValue(key, out var keyed) || keyed != cue) return;
        var world = kind != EmitterKind.TwoD;
        var play = new SyncedPlay
        {
            Library = library.Key,
            Cue = key,
            X = world ? position.x : 0,
            Y = world ? position.y : 0,
            Z = world ? position.z : 0,
            Gain = request.Gain,
            CueGain = request.CueGain,
            Pitch = request.Pitch,
            StartSeconds = request.StartSeconds,
            Dimension = request.Dimension,
            Variant = (byte)request.Variant,
            Place = (byte)(world ? SyncPlace.World : SyncPlace.TwoD),
        };
        // Player 0 is every player whose channel matches.
        _plays.To(0, play);
    }

    /// <summary>Another player's play: a library and cue known here play as that player's.</summary>
    private static void Received(ulong sender, SyncedPlay play)
    {
        if (!Libraries.TryGetValue(play.Library, out var library) || library.IsDisposed || !library.CueKeys.TryGetValue(play.Cue, out var cue)) return;
        if (!float.IsFinite(play.X) || !float.IsFinite(play.Y) || !float.IsFinite(play.Z) || !float.IsFinite(play.Gain) || play.Gain < 0
            || !float.IsFinite(play.CueGain) || play.CueGain < 0 || !(play.Pitch >= 0.25f && play.Pitch <= 4f)
            || !float.IsFinite(play.StartSeconds) || play.StartSeconds < 0 || play.Variant >= cue.Variants || play.Place > (byte)SyncPlace.World)
        {
            AudioLog.Report("sync-malformed", AudioError.InvalidOptions, $"A sound play from player {sender} does not read as one.");
            return;
        }

        var request = new PlayRequest
        {
            Gain = play.Gain,
            CueGain = play.CueGain,
            Pitch = play.Pitch,
            StartSeconds = play.StartSeconds,
            Variant = play.Variant,
            Dimension = play.Dimension,
            FixedDimension = true,
        };
        var kind = play.Place == (byte)SyncPlace.World ? EmitterKind.Positioned : EmitterKind.TwoD;
        Engine.Play(cue, kind, new Vector3(play.X, play.Y, play.Z), request);
    }
}
