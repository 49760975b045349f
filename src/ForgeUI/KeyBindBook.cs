using System;
using System.Collections.Generic;

namespace ForgeUI;

/// <summary>
/// Every key action the mods registered, in the order they came, with what each is bound to, its mode and its
/// timings; its version goes up with every change.
/// </summary>
internal sealed class KeyBindBook
{
    /// <summary>The hold times and double-press windows the editor cycles through, in seconds.</summary>
    internal static readonly float[] Holds = { 0.25f, 0.4f, 0.6f, 0.8f, 1f };
    internal static readonly float[] Windows = { 0.2f, 0.3f, 0.4f, 0.5f };
    internal const float DefaultHold = 0.4f;
    internal const float DefaultWindow = 0.3f;

    internal sealed class Entry
    {
        internal string Mod = "";
        internal string FullId = "";
        internal string NameKey = "";
        internal string GroupKey = "";
        internal KeyChord Default;
        internal KeyMode DefaultMode;
        internal KeyModes Allowed = KeyModes.All;
        /// <summary>What the action is bound to now.</summary>
        internal KeyChord Effective;
        internal KeyMode Mode;
        internal float Hold = DefaultHold;
        internal float Window = DefaultWindow;
        /// <summary>Whether a key shared with one of the game's buttons also works the game's button.</summary>
        internal bool WithGame;
        internal KeyAction Action = null!;
    }

    private readonly List<Entry> _entries = new();

    internal int Count => _entries.Count;
    internal int Version { get; private set; }
    internal Entry this[int index] => _entries[index];

    internal int Add(Entry entry)
    {
        _entries.Add(entry);
        Version++;
        return _entries.Count - 1;
    }

    internal int IndexOf(string fullId) => _entries.FindIndex(e => e.FullId == fullId);

    /// <summary>Marks a change.</summary>
    internal void Changed() => Version++;

    internal float HoldOf(int index) => _entries[index].Hold;
    internal float WindowOf(int index) => _entries[index].Window;

    /// <summary>Whether the action's mode leaves a press that did not fire it to the game.</summary>
    internal bool CanHandBack(int index) => KeyModeSet.HandsBack(_entries[index].Mode);

    /// <summary>How many other actions are bound to the same chord; their indexes go into others.</summary>
    internal int Conflicts(int index, List<int> others)
    {
        others.Clear();
        var chord = _entries[index].Effective;
        if (chord.IsNone) return 0;
        for (int i = 0; i < _entries.Count; i++)
            if (i != index && _entries[i].Effective == chord) others.Add(i);
        return others.Count;
    }

    /// <summary>
    /// How many of the game's bindings (group name, key, button) use the action's key with no modifier held; their
    /// names go into hits. An action that hands a lone press back to the game, or works with it, clashes with no
    /// game button.
    /// </summary>
    internal int GameConflicts(int index, List<(string Group, string Key, bool Button)> game, List<string> hits)
    {
        hits.Clear();
        var entry = _entries[index];
        var chord = entry.Effective;
        if (chord.IsNone || chord.Mods != KeyMods.None) return 0;
        foreach (var (name, key, button) in game)
        {
            if (!string.Equals(key, chord.Key, StringComparison.OrdinalIgnoreCase)) continue;
            if (button && (entry.WithGame || CanHandBack(index))) continue;
            hits.Add(name);
        }
        return hits.Count;
    }
}
