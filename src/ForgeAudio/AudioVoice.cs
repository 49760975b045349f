using UnityEngine;

namespace ForgeAudio;

/// <summary>A library's cues played on one anchor: every play follows it, and it is its own
/// emitter for the cues' per-emitter limits.</summary>
public sealed class AudioVoice
{
    internal AudioVoice(AudioLibrary library, Transform anchor)
    {
        Library = library;
        Anchor = anchor;
    }

    public AudioLibrary Library { get; }
    public Transform Anchor { get; }

    public PlayResult Play(string cue, PlayOptions? options = null) => Library.Play(cue, Anchor, options);
}
