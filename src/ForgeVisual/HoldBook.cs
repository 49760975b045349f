using System;

namespace ForgeVisual;

/// <summary>
/// Which copy of an effect may be spent on the next activation.
/// </summary>
internal sealed class HoldBook
{
    private readonly bool[] _playing;
    private readonly bool[] _emitting;
    private readonly float[] _until;
    private readonly int[] _key;
    private readonly long[] _started;
    /// <summary>
    /// A counter rather than a clock, so copies started in the same frame still have an order. The
    /// oldest copy has the smallest value.
    /// </summary>
    private long _sequence;

    internal HoldBook(int copies)
    {
        if (copies <= 0)
            throw new ArgumentOutOfRangeException(nameof(copies), "An effect keeps at least one copy.");
        _playing = new bool[copies];
        _emitting = new bool[copies];
        _until = new float[copies];
        _key = new int[copies];
        _started = new long[copies];
    }

    internal int Copies => _playing.Length;

    internal bool Playing(int copy) => _playing[copy];

    internal bool Emitting(int copy) => _emitting[copy];

    /// <summary>
    /// The index of the copy a hold is for, or -1 when none is. Only a copy still emitting counts.
    /// </summary>
    internal int Find(int key)
    {
        for (int i = 0; i < _playing.Length; i++)
            if (_playing[i] && _emitting[i] && _key[i] == key)
                return i;
        return -1;
    }

    /// <summary>
    /// A copy to play on: a free one, then the oldest of those not held or no longer emitting, and only for a demand that is not a hold, the oldest of all. -1 when nothing is left.
    /// </summary>
    internal int Take(bool[] hold, bool forHold)
    {
        // takeOver only moves to an earlier start. free stays -1 until some copy is unheld or no
        // longer emitting.
        int free = -1, takeOver = 0;
        for (int i = 0; i < _playing.Length; i++)
        {
            // A copy that is not playing wins at once, so the search for older copies stops here.
            if (!_playing[i]) return i;
            if (_started[i] < _started[takeOver]) takeOver = i;
            // hold is indexed by copy and must be at least Copies long.
            if (!hold[i] || !_emitting[i])
                if (free < 0 || _started[i] < _started[free])
                    free = i;
        }
        if (free >= 0) return free;
        // A hold is refused rather than cutting off a copy that is still held and emitting.
        if (!forHold) return takeOver;
        return -1;
    }

    internal void Start(int copy, int key, float now, float window)
    {
        _playing[copy] = true;
        // With a window of zero or less, the copy never emits, so Find never returns it and
        // Expired never fires for it.
        _emitting[copy] = window > 0;
        _until[copy] = window > 0 ? now + window : 0;
        _started[copy] = ++_sequence;
        _key[copy] = key;
    }

    internal void Extend(int copy, float now, float window) => _until[copy] = now + window;

    /// <summary>
    /// True once the copy has outlived its window, and it is left off exactly once.
    /// </summary>
    internal bool Expired(int copy, float now)
    {
        if (!_playing[copy] || !_emitting[copy] || now < _until[copy])
            return false;
        // Turning emitting off makes every later call return false, which is why the expiry is
        // reported once.
        _emitting[copy] = false;
        return true;
    }

    internal void Stop(int copy) => _emitting[copy] = false;

    /// <summary>
    /// A copy stops on its own once its particles have all gone.
    /// </summary>
    internal void Finished(int copy)
    {
        _playing[copy] = false;
        _emitting[copy] = false;
    }
}
