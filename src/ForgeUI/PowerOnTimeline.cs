using System;
using System.Collections.Generic;

namespace ForgeUI;

/// <summary>
/// When each panel of a power-on screen lands. Before its time a panel is black; when it lands it
/// shows shifted sideways, the shift running out over <see cref="Settle"/> seconds, after which it
/// is plain. The picture is assembled once the last panel has settled. Powering down runs the same
/// sequence backwards over <see cref="DownSeconds"/>, fading out as it goes.
/// </summary>
public sealed class PowerOnTimeline
{
    private readonly float[] _lands;
    private readonly float _end;

    /// <param name="lands">Each panel's landing time, in seconds from the start.</param>
    /// <param name="settle">How long a landed panel stays shifted.</param>
    /// <param name="downSeconds">How long powering down takes.</param>
    public PowerOnTimeline(IReadOnlyList<float> lands, float settle = 0.12f, float downSeconds = 0.4f)
    {
        _lands = new float[lands.Count];
        for (var i = 0; i < _lands.Length; i++) _lands[i] = Math.Max(0f, lands[i]);
        Settle = Math.Max(0.01f, settle);
        DownSeconds = Math.Max(0.01f, downSeconds);
        var last = 0f;
        foreach (var land in _lands) last = Math.Max(last, land);
        _end = last + Settle;
    }

    /// <summary>How long a landed panel stays shifted, in seconds.</summary>
    public float Settle { get; }

    /// <summary>How long powering down takes, in seconds.</summary>
    public float DownSeconds { get; }

    /// <summary>Whether the whole picture is there at <paramref name="s"/> seconds.</summary>
    public bool IsAssembled(float s) => s >= _end;

    private float Land(int panel) => (uint)panel < (uint)_lands.Length ? _lands[panel] : 0f;

    /// <summary>Whether the panel shows plain: landed and settled.</summary>
    public bool Plain(int panel, float s) => s >= Land(panel) + Settle;

    /// <summary>Whether the panel is still black: not landed yet.</summary>
    public bool Black(int panel, float s) => s < Land(panel);

    /// <summary>How far the panel is shifted, 1 as it lands down to 0 when settled.</summary>
    public float Shift(int panel, float s)
    {
        var age = s - Land(panel);
        if (age < 0f) return 1f;
        return Math.Max(0f, 1f - age / Settle);
    }

    /// <summary>A fixed number per panel, 0 to 1, that the shader varies the panel's look by.</summary>
    public float Seed(int panel)
    {
        unchecked
        {
            uint h = (uint)(panel + 1) * 2654435761u;
            h ^= h >> 16;
            return (h & 0xFFFF) / 65535f;
        }
    }

    /// <summary>The seams show while panels are landing and fade over the last settle.</summary>
    public float SeamAlpha(float s)
    {
        if (s <= 0f) return 0f;
        if (s >= _end) return 0f;
        return Math.Min(1f, (_end - s) / Settle);
    }

    /// <summary>The whole picture's alpha powering down: 1 to 0 over <see cref="DownSeconds"/>.</summary>
    public float DownAlpha(float d) => Math.Clamp(1f - d / DownSeconds, 0f, 1f);

    /// <summary>The forward time powering down plays at: the sequence run backwards over the down length.</summary>
    private float Back(float d) => _end * Math.Clamp(1f - d / DownSeconds, 0f, 1f);

    public float DownShift(int panel, float d) => d <= 0f ? 0f : Shift(panel, Back(d));

    public float DownBlack(int panel, float d) => d > 0f && Black(panel, Back(d)) ? 1f : 0f;
}
