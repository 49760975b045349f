using System;

namespace ForgeUI;

/// <summary>
/// The pushed screen effects, slot by slot, and what each channel shows once they are merged. An
/// effect rises over its fade-in, holds for its seconds (for good when they are infinite), then
/// falls over its fade-out and frees its slot. A slot's generation moves each time it is taken, so
/// an old handle never reaches a new effect. Per channel, the strongest effect of the highest
/// priority gives the colour and rate; the strength is that effect's level.
/// </summary>
internal sealed class ScreenEffectBook
{
    /// <summary>The most effects held at once; a push beyond this is refused with -1.</summary>
    internal const int Slots = 16;

    private const int Channels = 5;

    private struct Entry
    {
        internal bool Used;
        internal ScreenChannel Channel;
        internal float Strength, R, G, B, A, Seconds, FadeIn, FadeOut, Rate;
        internal int Priority;
        internal float Start;
        /// <summary>When the fall began, for a withdrawn effect; NaN while it follows its own clock (not withdrawn).</summary>
        internal float FallFrom;
        internal float FallLevel;
        internal float Level;
    }

    private readonly Entry[] _entries = new Entry[Slots];
    private readonly int[] _generations = new int[Slots];
    private readonly float[] _strength = new float[Channels];
    private readonly float[] _r = new float[Channels], _g = new float[Channels], _b = new float[Channels], _a = new float[Channels];
    private readonly float[] _rate = new float[Channels];
    private readonly int[] _best = new int[Channels];

    /// <summary>What is wrong with an effect's values, or null when they are fine.</summary>
    internal static string Problem(ScreenChannel channel, float strength, float r, float g, float b, float a, float seconds, float fadeIn, float fadeOut, float rate)
    {
        if ((int)channel < 0 || (int)channel >= Channels) return "no such channel " + (int)channel;
        if (!(strength >= 0f && strength <= 1f)) return "the strength " + strength + " is not between 0 and 1";
        if (!(r >= 0f && r <= 1f && g >= 0f && g <= 1f && b >= 0f && b <= 1f && a >= 0f && a <= 1f)) return "a colour channel is not between 0 and 1";
        // Infinite seconds hold the effect until it is withdrawn; NaN and negatives are refused.
        if (float.IsNaN(seconds) || seconds < 0f) return "the seconds " + seconds + " are not 0 or more";
        if (!float.IsFinite(fadeIn) || fadeIn < 0f) return "the fade-in " + fadeIn + " is not 0 or more";
        if (!float.IsFinite(fadeOut) || fadeOut < 0f) return "the fade-out " + fadeOut + " is not 0 or more";
        if (!float.IsFinite(rate) || rate <= 0f) return "the pulse rate " + rate + " is not above 0";
        return null;
    }

    /// <summary>A pulse between 0 and 1 at <paramref name="rate"/> beats a second: 1 on each beat.</summary>
    internal static float Pulse(float rate, float now) =>
        0.5f + 0.5f * MathF.Cos(2f * MathF.PI * rate * now);

    /// <summary>Takes a free slot for an effect; -1 when every slot is taken.</summary>
    internal int Push(ScreenChannel channel, float strength, float r, float g, float b, float a, float seconds, float fadeIn, float fadeOut, int priority, float rate, float now)
    {
        for (var slot = 0; slot < Slots; slot++)
        {
            if (_entries[slot].Used) continue;
            _generations[slot]++;
            _entries[slot] = new Entry
            {
                Used = true, Channel = channel, Strength = strength, R = r, G = g, B = b, A = a,
                Seconds = seconds, FadeIn = fadeIn, FadeOut = fadeOut, Priority = priority, Rate = rate,
                Start = now, FallFrom = float.NaN,
                // An instant rise shows at full strength from the push on.
                Level = fadeIn <= 0f ? strength : 0f,
            };
            return slot;
        }
        return -1;
    }

    internal int Generation(int slot) => (uint)slot < Slots ? _generations[slot] : -1;

    /// <summary>Whether the slot still holds that effect, not withdrawn and not faded away.</summary>
    internal bool Live(int slot, int generation) =>
        (uint)slot < Slots && _generations[slot] == generation && _entries[slot].Used && float.IsNaN(_entries[slot].FallFrom);

    /// <summary>Ends the effect early: it is no longer live, and falls from where it stands over its fade-out.</summary>
    internal void Withdraw(int slot, int generation, float now)
    {
        if (!Live(slot, generation)) return;
        ref var e = ref _entries[slot];
        e.FallFrom = now;
        e.FallLevel = e.Level;
    }

    /// <summary>Re-aims a live effect's strength and colour.</summary>
    internal bool Set(int slot, int generation, float strength, float r, float g, float b, float a)
    {
        if (!Live(slot, generation)) return false;
        if (Problem(_entries[slot].Channel, strength, r, g, b, a, 0f, 0f, 0f, 1f) != null) return false;
        ref var e = ref _entries[slot];
        e.Strength = strength; e.R = r; e.G = g; e.B = b; e.A = a;
        return true;
    }

    /// <summary>Frees the slot at once, without a fall, when it still holds that generation.</summary>
    internal void Drop(int slot, int generation)
    {
        if ((uint)slot >= Slots || _generations[slot] != generation) return;
        _entries[slot] = default;
    }

    /// <summary>Moves every effect's level to <paramref name="now"/> and merges the channels; false when nothing is left to show.</summary>
    internal bool Evaluate(float now)
    {
        Array.Clear(_strength);
        Array.Clear(_rate);
        var best = _best;
        Array.Fill(best, int.MinValue);
        var any = false;
        for (var slot = 0; slot < Slots; slot++)
        {
            ref var e = ref _entries[slot];
            if (!e.Used) continue;
            var level = LevelOf(e, now, out var over);
            if (over) { e = default; continue; }
            e.Level = level;
            any = true;
            var c = (int)e.Channel;
            // The highest priority wins the channel; within it, the strongest.
            if (e.Priority > best[c] || (e.Priority == best[c] && level > _strength[c]))
            {
                best[c] = e.Priority;
                _strength[c] = level;
                _r[c] = e.R; _g[c] = e.G; _b[c] = e.B; _a[c] = e.A;
                _rate[c] = e.Rate;
            }
        }
        return any;
    }

    private static float LevelOf(in Entry e, float now, out bool over)
    {
        over = false;
        if (!float.IsNaN(e.FallFrom))
        {
            var fall = now - e.FallFrom;
            if (e.FadeOut <= 0f || fall >= e.FadeOut) { over = true; return 0f; }
            return e.FallLevel * (1f - fall / e.FadeOut);
        }
        var t = now - e.Start;
        if (t < e.FadeIn) return e.Strength * (t / e.FadeIn);
        t -= e.FadeIn;
        if (t < e.Seconds) return e.Strength;
        t -= e.Seconds;
        if (t < e.FadeOut) return e.Strength * (1f - t / e.FadeOut);
        over = true;
        return 0f;
    }

    internal float Strength(ScreenChannel channel) => _strength[(int)channel];
    internal float R(ScreenChannel channel) => _r[(int)channel];
    internal float G(ScreenChannel channel) => _g[(int)channel];
    internal float B(ScreenChannel channel) => _b[(int)channel];
    internal float A(ScreenChannel channel) => _a[(int)channel];
    /// <summary>The winning effect's pulse rate; 1.2 when the channel is empty.</summary>
    internal float Rate(ScreenChannel channel) => _rate[(int)channel] > 0f ? _rate[(int)channel] : 1.2f;
}
