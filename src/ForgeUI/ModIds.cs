using System;

namespace ForgeUI;

/// <summary>
/// Full ids of the things mods register (HUD elements, lobby buttons, key actions ...): the mod's id and the
/// thing's own name, joined by a slash, as in "EvtaNix.ForgeCore/Banner".
/// </summary>
internal static class ModIds
{
    internal const char Separator = '/';

    /// <summary>The full id of a mod's thing.</summary>
    internal static string Join(string mod, string name) => mod + Separator + name;

    /// <summary>A full id's mod and name; an id with no slash is all mod, with an empty name.</summary>
    internal static (string, string) Split(string id)
    {
        int at = id.IndexOf(Separator);
        return at < 0 ? (id, "") : (id[..at], id[(at + 1)..]);
    }

    /// <summary>What is wrong with an id or name, told as "the {noun} ...", or null when it can be used.</summary>
    internal static string Problem(string id, string noun)
    {
        if (id == null) return "the " + noun + " is null";
        if (id.Trim().Length == 0) return "the " + noun + " is empty";
        if (id.Trim().Length != id.Length) return "the " + noun + " '" + id + "' starts or ends with a space";
        if (id.IndexOf(Separator) >= 0) return "the " + noun + " '" + id + "' contains '" + Separator + "'";
        foreach (char c in id)
            if (char.IsControl(c)) return "the " + noun + " '" + id + "' contains a control character";
        return null;
    }
}
