/*
 * Holds camera lease entries in a list used as a stack: Take appends an entry for a non-blank
 * owner name, and Lift and NearClip read the last entry's values. Release takes an entry out from
 * any position, so the entry below becomes the owner again; with none held, Lift reads 0 and
 * NearClip NaN.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using Player;
using GTFO.API;
using SNetwork;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace ForgeCore;

// The camera's lift and near clip belong to the latest taker only. Earlier
// takers wait underneath it, and any entry can be released in any order.
internal sealed class CameraLeaseBook
{
    internal sealed class Entry
    {
        internal readonly string Owner;
        internal float Lift;
        /// <summary>
        /// Starts at NaN, the same value the book's NearClip reports when nothing is held.
        /// </summary>
        internal float NearClip = float.NaN;
        internal Entry(string owner) => Owner = owner;
    }

    private readonly List<Entry> _held = [];

    internal int Count => _held.Count;
    internal Entry? Owner => _held.Count == 0 ? null : _held[^1];

    internal Entry Take(string owner)
    {
        if (string.IsNullOrWhiteSpace(owner))
            throw new ArgumentException("Name the mod (its plugin GUID).", nameof(owner));

        var entry = new Entry(owner);
        _held.Add(entry);
        return entry;
    }

    internal bool Holds(Entry entry) => _held.Contains(entry);

    /// <summary>
    /// Checks by reference, so an entry held below the top gives false here but true from Holds.
    /// </summary>
    internal bool Owns(Entry entry)
        => _held.Count != 0 && ReferenceEquals(_held[^1], entry);

    internal bool Release(Entry entry) => _held.Remove(entry);

    internal int ReleaseAll()
    {
        var released = _held.Count;
        _held.Clear();
        return released;
    }

    internal float Lift => Owner?.Lift ?? 0;
    internal float NearClip => Owner?.NearClip ?? float.NaN;
}
