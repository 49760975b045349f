using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

/// <summary>The keys the game has its actions on, read from the name of each action's binding.</summary>
internal static class GameKeys
{
    /// <summary>One of the game's bindings: its action, which direction of a two-way axis, its key, and whether it is a button.</summary>
    internal readonly record struct Binding(InputAction Action, bool Negative, KeyCode Key, bool Button);

    /// <summary>The key an action is bound to, or None. A two-way axis's negative side has no key of its own here.</summary>
    internal static KeyCode Of(InputAction action, bool negative)
    {
        if (negative) return KeyCode.None;
        string name;
        try { name = InputMapper.GetBindingName(action); }
        catch (Exception) { return KeyCode.None; }
        return Parse(name);
    }

    /// <summary>Every action of the game that has a key.</summary>
    internal static IEnumerable<Binding> All()
    {
        foreach (InputAction action in Enum.GetValues(typeof(InputAction)))
        {
            if (action == InputAction.None) continue;
            var key = Of(action, false);
            if (key != KeyCode.None) yield return new Binding(action, false, key, true);
        }
    }

    /// <summary>A key by the name the game prints for it ("E", "Left Shift", "Mouse 1"), or None.</summary>
    private static KeyCode Parse(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return KeyCode.None;
        var bare = name.Replace(" ", "", StringComparison.Ordinal);
        if (bare.Length == 1 && char.IsDigit(bare[0])) bare = "Alpha" + bare;
        return Enum.TryParse(bare, true, out KeyCode key) && Enum.IsDefined(typeof(KeyCode), key) ? key : KeyCode.None;
    }
}
