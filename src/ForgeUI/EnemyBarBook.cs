using System;

namespace ForgeUI;

/// <summary>
/// The twelve enemy bars: which enemy each follows (by its health key), the health it shows, the
/// trail of health just lost that drains after it, when it was last hit, and whether it was last
/// seen in sight. A new enemy takes a free slot, else the one hit longest ago.
/// </summary>
internal sealed class EnemyBarBook
{
    internal const int Slots = 12;

    /// <summary>How long the lost section flashes after a hit.</summary>
    internal const float FlashSeconds = 0.12f;

    /// <summary>How long the lost section holds before draining.</summary>
    private const float TrailHold = 0.35f;

    /// <summary>How fast the lost section drains, in bar widths a second.</summary>
    private const float TrailRate = 0.8f;

    /// <summary>How long a fading bar takes to go, at the end of its linger.</summary>
    private const float FadeSeconds = 0.4f;

    /// <summary>The health just lost, draining toward the fill.</summary>
    internal struct TrailState
    {
        internal float Trail;
        internal float HoldUntil;
    }

    internal struct Bar
    {
        internal bool Used;
        internal long Key;
        internal float Fraction;
        internal TrailState Trail;
        internal float HitAt;
        internal bool InSight;
        internal float NextSight;
    }

    internal readonly Bar[] Bars = new Bar[Slots];

    internal void Clear() => Array.Clear(Bars);

    internal int Find(long key)
    {
        for (var i = 0; i < Slots; i++)
            if (Bars[i].Used && Bars[i].Key == key) return i;
        return -1;
    }

    internal void Remove(long key)
    {
        var slot = Find(key);
        if (slot >= 0) Bars[slot] = default;
    }

    /// <summary>
    /// A hit on the enemy with this key took it from <paramref name="before"/> to
    /// <paramref name="after"/> (fractions of its maximum). Returns its slot and whether that slot
    /// was newly taken.
    /// </summary>
    internal int Hit(long key, float before, float after, float now, out bool taken)
    {
        before = Math.Clamp(before, 0f, 1f);
        after = Math.Clamp(after, 0f, 1f);
        var slot = Find(key);
        taken = slot < 0;
        if (taken)
        {
            slot = Take();
            // A fresh bar starts from the health before the hit, so the first hit shows a trail too.
            Bars[slot] = new Bar { Used = true, Key = key, Fraction = before, Trail = { Trail = before }, InSight = true };
        }
        ref var bar = ref Bars[slot];
        // A lower health leaves the old fill behind as the trail; a raised one (a refused kill put
        // back) moves both up.
        bar.Trail.Trail = Math.Max(bar.Trail.Trail, Math.Max(bar.Fraction, after));
        bar.Fraction = after;
        bar.Trail.HoldUntil = now + TrailHold;
        bar.HitAt = now;
        return slot;
    }

    private int Take()
    {
        var oldest = 0;
        for (var i = 0; i < Slots; i++)
        {
            if (!Bars[i].Used) return i;
            if (Bars[i].HitAt < Bars[oldest].HitAt) oldest = i;
        }
        return oldest;
    }

    /// <summary>The slot's health as read off the game this frame.</summary>
    internal void Sync(int slot, float fraction)
    {
        ref var bar = ref Bars[slot];
        fraction = Math.Clamp(fraction, 0f, 1f);
        // A drop the book did not hear of is shown as lost health all the same.
        if (fraction < bar.Fraction) bar.Trail.Trail = Math.Max(bar.Trail.Trail, bar.Fraction);
        bar.Fraction = fraction;
        if (bar.Trail.Trail < fraction) bar.Trail.Trail = fraction;
    }

    /// <summary>Drains the trails and frees the bars whose linger and fade have run out.</summary>
    internal void Tick(float now, float dt, float linger)
    {
        for (var i = 0; i < Slots; i++)
        {
            ref var bar = ref Bars[i];
            if (!bar.Used) continue;
            if (now - bar.HitAt > linger + FadeSeconds) { bar = default; continue; }
            if (now >= bar.Trail.HoldUntil && bar.Trail.Trail > bar.Fraction)
                bar.Trail.Trail = Math.Max(bar.Fraction, bar.Trail.Trail - TrailRate * Math.Max(0f, dt));
        }
    }

    /// <summary>
    /// Fills <paramref name="due"/> with up to <paramref name="max"/> used slots whose sight check is
    /// due, starting at the cursor so every bar gets its turn, and returns how many.
    /// </summary>
    internal int DueSight(float now, int[] due, int max, ref int cursor, float every)
    {
        var n = 0;
        var next = (cursor + 1) % Slots;
        for (var step = 0; step < Slots && n < max; step++)
        {
            var slot = (cursor + step) % Slots;
            ref var bar = ref Bars[slot];
            if (!bar.Used || now < bar.NextSight) continue;
            bar.NextSight = now + every;
            due[n++] = slot;
            // The next frame starts after the last slot checked, so the others get their turn.
            next = (slot + 1) % Slots;
        }
        cursor = next;
        return n;
    }

    /// <summary>The bar's alpha: full through its linger, then fading out.</summary>
    internal static float Alpha(in Bar bar, float now, float linger)
    {
        var age = now - bar.HitAt;
        if (age <= linger) return 1f;
        return Math.Clamp(1f - (age - linger) / FadeSeconds, 0f, 1f);
    }

    /// <summary>Whether the lost section is flashing just after a hit.</summary>
    internal static bool Flashing(in Bar bar, float now) => now - bar.HitAt < FlashSeconds;
}
