using System;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// Reads the next key chord pressed for a key action: a key with the modifiers held; a modifier alone when it is
/// let go with no other key; Backspace or Delete clears the binding and Escape cancels.
/// </summary>
internal sealed class KeyCapture
{
    internal enum Result { Waiting, Bound, Cleared, Cancelled }

    private static readonly KeyCode[] Keys = (KeyCode[])Enum.GetValues(typeof(KeyCode));

    /// <summary>Whether a capture is running.</summary>
    internal bool Active { get; private set; }

    /// <summary>The chord read, once a step gave Bound.</summary>
    internal KeyChord Chord { get; private set; }

    private KeyCode _modifier;

    internal void Start()
    {
        Active = true;
        Chord = KeyChord.None;
        _modifier = KeyCode.None;
    }

    internal void Stop() => Active = false;

    /// <summary>One frame of the capture.</summary>
    internal Result Step()
    {
        if (!Active) return Result.Cancelled;
        if (UnityEngine.Input.GetKeyDown(KeyCode.Escape)) return Result.Cancelled;
        if (UnityEngine.Input.GetKeyDown(KeyCode.Backspace) || UnityEngine.Input.GetKeyDown(KeyCode.Delete)) return Result.Cleared;
        var mods = KeyBinds.HeldMods();
        foreach (var key in Keys)
        {
            // The click that opened the capture is not a key to bind.
            if (key == KeyCode.None || key == KeyCode.Mouse0 || !UnityEngine.Input.GetKeyDown(key)) continue;
            if (KeyChords.ModOf(key.ToString()) != KeyMods.None)
            {
                _modifier = key;
                continue;
            }
            Chord = new KeyChord(key.ToString(), mods);
            return Result.Bound;
        }
        if (_modifier != KeyCode.None && UnityEngine.Input.GetKeyUp(_modifier))
        {
            Chord = new KeyChord(_modifier.ToString(), mods);
            return Result.Bound;
        }
        return Result.Waiting;
    }
}
