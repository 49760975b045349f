using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeUI;

/// <summary>
/// The hit flash: a brief wash along the screen edge a shot came from, so the player reads which way it
/// came.
/// </summary>
public sealed class HitEdge
{
    /// <param name="id">The id the flashes are shown under.</param>
    internal HitEdge(string id)
    {
        Id = id;
        // Its bands join the stack's gather for good, so its flashes are drawn.
        ScreenStack.AddEdge(this);
    }

    /// <summary>Who owns this instance.</summary>
    public string Id { get; }

    /// <summary>The flashes being shown.</summary>
    internal EdgeFlashes Flashes { get; } = new();

    /// <summary>How long a flash lingers; settable. Unset: <see cref="Plugin.HitFlashSeconds"/>.</summary>
    /// <remarks>The setter keeps it at 0.1 seconds or more.</remarks>
    public float Seconds
    {
        get => _seconds ?? Plugin.HitFlashSeconds;
        // Values under 0.1 are raised to 0.1; reading falls back to the game's setting while
        // unset.
        set => _seconds = Math.Max(0.1f, value);
    }
    /// <summary>The settable lifetime, or null to follow the game's own.</summary>
    float? _seconds;

    /// <summary>Warms the shared screen stack the flashes are drawn with.</summary>
    public bool Warm()
    {
        return ScreenStack.Warm();
    }

    /// <summary>
    /// Flashes the screen edge toward <paramref name="azimuth"/>.
    /// </summary>
    /// <param name="strength">How strong the flash is.</param>
    public void Flash(float azimuth, float strength)
    {
        // The lifetime is pushed on every hit, so a changed setting takes effect with the next
        // flash.
        Flashes.Seconds = Seconds;
        Flashes.Hit(azimuth, strength, ForgeCore.Frame.GameTime);
    }

    /// <summary>Ends every flash now rather than by the clock.</summary>
    public void Clear()
    {
        Flashes.Clear();
    }
}
