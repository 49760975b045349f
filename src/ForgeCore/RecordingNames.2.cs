using System;
using System.Collections.Generic;

namespace ForgeCore;

/// <summary>Interned event names for a recording's markers.</summary>
/// <remarks>
/// Each name gets an id on first use; id 0 is "no name", and an id this install does not know reads as no name.
/// </remarks>
public static class RecordingNames
{
    static readonly Dictionary<string, int> Ids = new(StringComparer.Ordinal);

    /// <summary>
    /// Slot 0 holds "" so that id 0 reads back as no name.
    /// </summary>
    static readonly List<string> Names = new() { "" };

    /// <summary>The id a name is written as, allocated on first use; "" and null are both id 0.</summary>
    public static int Of(string name)
    {
        if (string.IsNullOrEmpty(name))
            return 0;

        if (Ids.TryGetValue(name, out var id))
            return id;

        // Ids are handed out in first-use order, so the same name can have different ids on two
        // installs.
        id = Names.Count;
        Names.Add(name);
        Ids.Add(name, id);
        return id;
    }

    /// <summary>The name a marker's id was written as.</summary>
    /// <returns>What <paramref name="id"/> was written as, or "" when this install never saw it.</returns>
    public static string Name(int id) => (uint) id < (uint) Names.Count ? Names[id] : "";

    /// <summary>How many names this install has interned, counting "" as id 0.</summary>
    public static int Count => Names.Count;
}
