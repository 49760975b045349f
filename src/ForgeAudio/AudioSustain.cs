/*
 * Holds what a sustained cue needs to be replayed: library, cue, owner, options and the keep-while
 * condition; Sustains drives it and stores the live voice in Voice, while Stop hands the sustain
 * back to Sustains.End with a fade.
 */
using UnityEngine;

namespace ForgeAudio;

/// <summary>A cue kept playing on an owner for as long as its condition holds.</summary>
public sealed class AudioSustain
{
    internal readonly AudioLibrary Library;
    internal readonly string Cue;
    internal readonly Transform Owner;
    internal readonly PlayOptions Options;
    internal readonly Func<bool> KeepWhile;
    internal AudioHandle Voice;

    /// <summary>
    /// Starts true at construction; only internal code can clear it.
    /// </summary>
    public bool IsActive { get; internal set; } = true;

    internal AudioSustain(AudioLibrary library, string cue, Transform owner, PlayOptions options, Func<bool> keepWhile)
    {
        Library = library;
        Cue = cue;
        Owner = owner;
        Options = options;
        KeepWhile = keepWhile;
    }

    public AudioHandle Current => Voice;

    public void Stop(float fadeSeconds = 0.15f) => Sustains.End(this, fadeSeconds);
}
