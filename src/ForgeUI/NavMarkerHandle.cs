using System;
using ForgeCore;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// A world marker placed through the game, with its title and, optionally, a
/// countdown whose anchor and label it keeps up to date.
/// </summary>
public sealed class NavMarkerHandle
{
    private NavMarker? _marker;
    private string _title;
    private GameObject? _anchor;
    private MarkerCountdown? _countdown;

    internal NavMarkerHandle(NavMarker marker, string title)
    {
        _marker = marker;
        _title = title;
    }

    /// <summary>Seconds left on the countdown; 0 without one.</summary>
    public float Remaining => _countdown?.Remaining ?? 0f;

    /// <summary>Whether the countdown's anchor stands beside the point rather than over it.</summary>
    public bool Beside { get; set; } = true;

    /// <summary>How far beside the point the anchor stands.</summary>
    public float BesideGap { get; set; } = 0.24f;

    /// <summary>The game's own marker.</summary>
    public NavMarker? Native => _marker;

    /// <summary>Whether the marker is still in the world.</summary>
    public bool IsPlaced => _marker != null && !_marker.WasCollected;

    /// <summary>The marker's title; null is taken as "".</summary>
    public string Title
    {
        get => _title;
        set
        {
            value ??= "";
            // An unchanged title returns before any native call.
            if (value == _title) return;
            _title = value;
            // The title is kept even when the marker is gone; only the native write is skipped.
            if (!IsPlaced) return;
            try { _marker!.SetTitle(value); }
            catch (Exception e) { Plugin.Error("ui-changing-text-world-marker-failed", "Changing the text of the world marker failed: " + e); }
        }
    }

    internal void Attach(GameObject anchor, MarkerCountdown countdown)
    {
        _anchor = anchor;
        _countdown = countdown;
    }

    /// <summary>Moves the anchor and refreshes the title when the countdown changed.</summary>
    public void Update()
    {
        var anchor = _anchor;
        var countdown = _countdown;
        // Nothing moves once either the anchor or the marker has been destroyed.
        if (anchor == null || countdown == null || anchor.WasCollected || !IsPlaced) return;
        anchor.transform.position = countdown.Anchor(Beside, BesideGap);
        if (countdown.Changed) Title = countdown.Label();
    }

    /// <summary>Destroys the anchor and removes the marker from the world.</summary>
    public void Remove()
    {
        var anchor = _anchor;
        _anchor = null;
        _countdown = null;
        if (anchor != null && !anchor.WasCollected) UnityEngine.Object.Destroy(anchor);
        var marker = _marker;
        // The field is cleared before removal, so even if NavMarkers.Remove throws, the handle no
        // longer counts as placed and a second Remove does nothing.
        _marker = null;
        if (marker == null || marker.WasCollected) return;
        try { NavMarkers.Remove(marker); }
        catch (Exception e) { Plugin.Error("ui-removing-world-marker-failed", "Removing a world marker failed: " + e); }
    }
}
