using System;

namespace ForgeUI;

/// <summary>
/// What the hit feedback shows: the damage numbers, the last marker pulse and the kill marks, each
/// with the time it started so the view can age it.
/// </summary>
internal sealed class HitFeedbackBook
{
    /// <summary>How long a marker pulse shows.</summary>
    internal const float PulseSeconds = 0.25f;

    /// <summary>How long a kill mark shows.</summary>
    internal const float KillSeconds = 0.6f;

    private const int MaxKills = 4;

    internal HitFeedbackBook(int capacity) => Numbers = new NumberBook(capacity);

    internal NumberBook Numbers { get; }

    /// <summary>The last pulse's kind and start; NaN before any.</summary>
    internal HitKind PulseKind { get; private set; }
    internal float PulseAt { get; private set; } = float.NaN;
    private int _pulseFrame = -1;

    internal readonly Kill[] Kills = new Kill[MaxKills];

    internal struct Kill
    {
        internal bool Used;
        internal float At, X, Y, Z;
    }

    /// <summary>A marker pulse. Within one frame the strongest kind wins: a kill over a critical over a hit.</summary>
    internal void Pulse(HitKind kind, float now, int frame)
    {
        if (frame == _pulseFrame && kind < PulseKind) return;
        _pulseFrame = frame;
        PulseKind = kind;
        PulseAt = now;
    }

    /// <summary>A kill mark at a world point; the oldest makes room when all are showing.</summary>
    internal void Killed(float now, float x, float y, float z)
    {
        var at = 0;
        for (var i = 0; i < MaxKills; i++)
        {
            if (!Kills[i].Used || now - Kills[i].At >= KillSeconds) { at = i; break; }
            if (Kills[i].At < Kills[at].At) at = i;
        }
        Kills[at] = new Kill { Used = true, At = now, X = x, Y = y, Z = z };
    }

    internal void Clear()
    {
        Numbers.Clear();
        Array.Clear(Kills);
        PulseAt = float.NaN;
        _pulseFrame = -1;
    }

    /// <summary>
    /// The damage numbers: a fixed number of slots, each rising and fading over
    /// <see cref="Seconds"/>. A hit on the same key within <see cref="MergeSeconds"/> of its
    /// number adds to it instead of showing a second one. A full book drops its oldest number.
    /// </summary>
    internal sealed class NumberBook
    {
        internal struct Number
        {
            internal bool Used;
            internal long Key;
            internal float At;
            internal float Amount;
            internal HitKind Kind;
            internal float X, Y, Z;
            internal bool World;
        }

        private readonly Number[] _numbers;

        internal NumberBook(int capacity) => _numbers = new Number[Math.Max(1, capacity)];

        internal int Capacity => _numbers.Length;
        internal float Seconds { get; set; } = 0.8f;
        internal float MergeSeconds { get; set; } = 0.45f;

        internal ref readonly Number this[int index] => ref _numbers[index];

        /// <summary>How many numbers are showing at <paramref name="now"/>.</summary>
        internal int Live(float now)
        {
            var n = 0;
            for (var i = 0; i < _numbers.Length; i++)
                if (Fresh(i, now)) n++;
            return n;
        }

        internal bool Fresh(int index, float now) =>
            _numbers[index].Used && now - _numbers[index].At < Seconds;

        internal void Add(long key, float now, float amount, HitKind kind, float x, float y, float z, bool world)
        {
            // Only a keyed number merges; key 0 belongs to no hit.
            if (key != 0L)
            {
                for (var i = 0; i < _numbers.Length; i++)
                {
                    ref var n = ref _numbers[i];
                    if (!n.Used || n.Key != key || now - n.At > MergeSeconds) continue;
                    n.Amount += amount;
                    if (kind > n.Kind) n.Kind = kind;
                    n.At = now;
                    n.X = x; n.Y = y; n.Z = z; n.World = world;
                    return;
                }
            }

            var at = 0;
            for (var i = 0; i < _numbers.Length; i++)
            {
                if (!_numbers[i].Used || now - _numbers[i].At >= Seconds) { at = i; break; }
                if (_numbers[i].At < _numbers[at].At) at = i;
            }
            _numbers[at] = new Number { Used = true, Key = key, At = now, Amount = amount, Kind = kind, X = x, Y = y, Z = z, World = world };
        }

        /// <summary>
        /// Corrects the still-fresh number of a hit by <paramref name="delta"/>, and raises its kind
        /// to <paramref name="kind"/>; false when there is no such number. A number corrected to
        /// nothing is taken down.
        /// </summary>
        internal bool Adjust(long key, float delta, HitKind kind)
        {
            if (key == 0L) return false;
            var now = ForgeCore.Frame.GameTime;
            for (var i = 0; i < _numbers.Length; i++)
            {
                ref var n = ref _numbers[i];
                if (!n.Used || n.Key != key || now - n.At >= Seconds) continue;
                n.Amount += delta;
                if (kind > n.Kind) n.Kind = kind;
                if (n.Amount <= 0f) n = default;
                return true;
            }
            return false;
        }

        internal void Clear() => Array.Clear(_numbers);
    }
}
