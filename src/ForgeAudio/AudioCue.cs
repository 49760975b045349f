/*
 * Holds a library and a cue name, set only by the internal constructor; each Play overload passes
 * that name, its position, follow transform or no target, and the optional options on to the
 * matching Library.Play overload.
 */
using UnityEngine;

namespace ForgeAudio;

/// <summary>One cue of a library, named once and played many times.</summary>
public sealed class AudioCue
{
    internal AudioCue(AudioLibrary library, string name)
    {
        Library = library;
        Name = name;
    }

    public AudioLibrary Library { get; }
    public string Name { get; }

    public PlayResult Play(PlayOptions? options = null) => Library.Play(Name, options);
    public PlayResult Play(Vector3 position, PlayOptions? options = null) => Library.Play(Name, position, options);
    public PlayResult Play(Transform follow, PlayOptions? options = null) => Library.Play(Name, follow, options);
}
