using System;
using System.Collections.Generic;

namespace ForgeCore;

/// <summary>
/// Mods' holds on the view camera: how far it is lifted from the eye, and what near clip it asks for.
/// The newest hold's request is the one that stands.
/// </summary>
internal sealed class CameraLeaseBook
{
    /// <summary>
    /// One mod's hold; NearClip stays NaN until the holder asks for a clip, and NaN is read as no
    /// request.
    /// </summary>
    internal sealed class Entry
    {
        internal readonly string Owner;
        internal float Lift;
        internal float NearClip = float.NaN;

        internal Entry(string owner) { Owner = owner; }
    }

    // Insertion order, newest last.
    private readonly List<Entry> _held = new List<Entry>();

    internal int Count => _held.Count;

    /// <summary>The newest holder, when there is one.</summary>
    internal Entry Owner => _held.Count != 0 ? _held[_held.Count - 1] : null;

    /// <summary>
    /// Each call is a new hold even for an owner already holding, so one mod can stack several and
    /// must release each.
    /// </summary>
    internal Entry Take(string owner)
    {
        if (string.IsNullOrWhiteSpace(owner))
        {
            throw new ArgumentException("Name the mod (its plugin GUID).", nameof(owner));
        }

        var entry = new Entry(owner);
        _held.Add(entry);
        return entry;
    }

    internal bool Holds(Entry entry) => _held.Contains(entry);

    /// <summary>The holder whose request stands, and the only one allowed to write the shared fields.</summary>
    internal bool Owns(Entry entry) => _held.Count != 0 && ReferenceEquals(_held[_held.Count - 1], entry);

    /// <summary>
    /// Releasing the newest hold hands the request back to the one taken before it; releasing an
    /// older one changes nothing visible.
    /// </summary>
    internal bool Release(Entry entry) => _held.Remove(entry);

    internal int ReleaseAll()
    {
        var count = _held.Count;
        _held.Clear();
        return count;
    }

    /// <summary>
    /// With no holder the lift falls to zero and the near clip to NaN.
    /// </summary>
    internal float Lift => Owner?.Lift ?? 0f;

    internal float NearClip => Owner?.NearClip ?? float.NaN;
}
