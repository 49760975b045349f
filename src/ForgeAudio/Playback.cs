using UnityEngine;

namespace ForgeAudio;

/// <summary>One live voice of the engine: what it plays, where, how loud, and its Unity source
/// (none while it is virtual).</summary>
internal sealed class Playback
{
    internal PlaybackState State;
    internal AudioHandle Handle = null!;
    internal CueHandle Cue = null!;
    internal ClipLease Lease = null!;
    internal EmitterKind Kind;
    internal Vector3 Position;
    internal Transform? Follow;
    /// <summary>What the per-emitter limit counts by: the caller's emitter, else the followed object.</summary>
    internal object? Emitter;
    internal PlayRequest Request;
    /// <summary>Play time at the start.</summary>
    internal double Started;
    /// <summary>Seconds of play until the voice completes; infinite for a loop.</summary>
    internal double Length;
    internal double FadeStarted;
    internal float FadeSeconds;
    /// <summary>The final gain set on the source at the last update.</summary>
    internal float Volume;
    internal bool Occluded;
    internal double NextOcclusion;
    internal GameObject? Host;
    internal AudioSource? Source;

    /// <summary>The clip time the voice has reached.</summary>
    internal double ClipTime(double now)
    {
        var played = (now - Started) * Request.Pitch + Request.StartSeconds;
        var length = Lease.Clip.length;
        return Cue.Definition.Loop && length > 0 ? played % length : played;
    }
}
