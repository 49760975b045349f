using System;

using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// What to play, from where and how: start time, looping, the joints it
/// acts on, its weight and its fades.
/// </summary>
public readonly struct JointPlayback
{
    /// <summary>Where to start, in seconds of the clip.</summary>
    public float Start { get; }

    /// <summary>Repeating it from the end to its beginning, rather than
    /// playing it once.</summary>
    public bool Loop { get; }

    /// <summary>Only these joints - null for the whole of them.</summary>
    public JointMask Mask { get; }

    /// <summary>How strongly the track acts on its joints, from 0 to 1.</summary>
    public float Weight { get; }

    /// <summary>How long the track draws in from nothing, in seconds.</summary>
    public float FadeIn { get; }

    /// <summary>How long the track tapers to nothing before it ends, in
    /// seconds.</summary>
    public float FadeOut { get; }

    public JointPlayback(float start, bool loop = false, JointMask mask = null,
        float weight = 1f, float fadeIn = 0f, float fadeOut = 0f)
    {
        // Written as a negation so NaN is rejected too: every comparison with NaN is false.
        if (!(weight >= 0f && weight <= 1f)) throw new ArgumentOutOfRangeException(nameof(weight),
            "A track weight is from 0 to 1.");
        // Start and the fade lengths are stored unchecked.
        Start = start; Loop = loop; Mask = mask; Weight = weight; FadeIn = fadeIn; FadeOut = fadeOut;
    }
}

/// <summary>
/// A playback's handle: how to stop, adjust or ask after one. The slot's
/// generation keeps a stale handle from touching a later playback in the
/// same slot.
/// </summary>
public readonly struct JointTrack
{
    /// <summary>
    /// A default handle has no player, so Playing is false and every call is a no-op or returns
    /// false.
    /// </summary>
    readonly JointPlayer _player;
    /// <summary>
    /// The generation must match the slot's current one, or the handle counts as no longer playing.
    /// </summary>
    readonly int _slot, _generation;

    internal JointTrack(JointPlayer player, int slot, int generation)
    {
        _player = player;
        _slot = slot;
        _generation = generation;
    }

    /// <summary>Whether the playback's still there.</summary>
    public bool Playing => _player != null && _player.Live(_slot, _generation);

    /// <summary>How far into the track the playback is, in seconds - zero
    /// when it's gone.</summary>
    public float Elapsed => Playing ? Time.time - _player.StartOf(_slot) : 0f;

    /// <summary>Stops the playback.</summary>
    public void Stop() { if (Playing) _player.StopSlot(_slot); }

    /// <summary><see cref="Stop()"/>, over a fade-out of the given seconds.</summary>
    public void Stop(float seconds) { if (Playing) _player.FadeSlot(_slot, seconds); }

    /// <summary>Moves the playback to the given point of its track; false
    /// when it's no longer playing.</summary>
    public bool Seek(float elapsed)
    {
        // The elapsed value is passed on unchecked.
        if (!Playing) return false;
        _player.SeekSlot(_slot, elapsed);
        return true;
    }

    /// <summary>Sets the track's weight, from 0 to 1; false when it's no
    /// longer playing.</summary>
    public bool Weigh(float weight)
    {
        // Checked before Playing, so a bad weight throws even on a stopped handle.
        if (!(weight >= 0f && weight <= 1f)) throw new ArgumentOutOfRangeException(nameof(weight),
            "A track's weight is from 0 to 1.");
        if (!Playing) return false;
        _player.WeighSlot(_slot, weight);
        return true;
    }

    /// <summary>Each of the fifty canonical joints its own weight, from 0 to
    /// 1; false when it's no longer playing.</summary>
    public bool WeighJoints(System.ReadOnlySpan<float> weights)
    {
        // Exactly 50 weights, one per canonical joint; 49 or 51 throw.
        if (weights.Length != ClipRig.Count) throw new ArgumentException(
            "A joint weight is required for each canonical joint.", nameof(weights));
        // Each weight is checked before any is applied. NaN throws, as in JointPlayback.
        foreach (var weight in weights) if (!(weight >= 0f && weight <= 1f)) throw new ArgumentOutOfRangeException(
            nameof(weights), "A joint weight is from 0 to 1.");
        if (!Playing) return false;
        _player.WeighJoints(_slot, weights);
        return true;
    }
}
