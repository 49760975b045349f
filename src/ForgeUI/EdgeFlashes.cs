using System;

namespace ForgeUI;

/// <summary>
/// One edge's flashes: up to six bands, each at the bearing a hit came from, at full level when
/// hit and falling to nothing over <see cref="Seconds"/>. A hit close to a band's bearing renews
/// that band; otherwise it takes the faintest.
/// </summary>
internal sealed class EdgeFlashes
{
    internal const int Bands = 6;

    /// <summary>Hits within this many degrees of a band land on it.</summary>
    private const float Merge = 20f;

    private readonly float[] _azimuth = new float[Bands];
    private readonly float[] _strength = new float[Bands];
    private readonly float[] _at = new float[Bands];

    /// <summary>How long a flash lasts, in seconds.</summary>
    internal float Seconds { get; set; } = 0.5f;

    /// <summary>A hit from <paramref name="azimuth"/> degrees at <paramref name="strength"/> (clamped to 0..1).</summary>
    internal void Hit(float azimuth, float strength, float now)
    {
        if (!float.IsFinite(azimuth) || !(strength > 0f)) return;
        strength = Math.Min(1f, strength);
        var at = -1;
        var faintest = 0;
        for (var i = 0; i < Bands; i++)
        {
            if (Level(i, now) > 0f && MathF.Abs(Delta(_azimuth[i], azimuth)) <= Merge) { at = i; break; }
            if (Level(i, now) < Level(faintest, now)) faintest = i;
        }
        if (at < 0) at = faintest;
        // A renewed band keeps the stronger of what it shows and the new hit.
        var kept = Level(at, now);
        _azimuth[at] = azimuth;
        _strength[at] = Math.Max(strength, kept);
        _at[at] = now;
    }

    /// <summary>The band's level now, 0 once it has faded.</summary>
    internal float Level(int band, float now)
    {
        var age = now - _at[band];
        if (_strength[band] <= 0f || age < 0f || age >= Seconds) return 0f;
        var left = 1f - age / Seconds;
        return _strength[band] * left * left;
    }

    internal float Azimuth(int band) => _azimuth[band];

    internal void Clear()
    {
        Array.Clear(_strength);
        Array.Clear(_at);
    }

    private static float Delta(float a, float b)
    {
        var d = (b - a) % 360f;
        if (d > 180f) d -= 360f;
        if (d < -180f) d += 360f;
        return d;
    }
}
