using System.Collections.Generic;

namespace ForgeCore;

/// <summary>
/// Names the recording by number.
///
/// A kind is named once, when it is first used; every note after carries a number.
/// Ordinal, and held for the run.
/// </summary>
public static class RecordingNames
{
    private static readonly Dictionary<string, int> Ids = new(System.StringComparer.Ordinal);

    /// <summary>
    /// Slot 0 is taken by the empty name, so the first real name gets 1 and 0 means no name.
    /// </summary>
    private static readonly List<string> Names = new() { "" };

    /// <summary>
    /// The number a name answers to, taking it when it is the first use.
    ///
    /// Empty names nothing and answers 0.
    /// </summary>
    internal static int Of(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return 0;
        }

        if (Ids.TryGetValue(name, out var id))
        {
            return id;
        }

        // Numbers are dense and follow first use. Nothing is ever removed, so a number keeps its
        // name for the run.
        id = Names.Count;
        Names.Add(name);
        Ids.Add(name, id);
        return id;
    }

    /// <summary>The name a number names, or empty when none does.</summary>
    public static string Name(int id)
    {
        // A negative or unassigned number answers empty, the same as 0.
        return id >= 0 && id < Names.Count ? Names[id] : "";
    }

    /// <summary>Everything named so far, including the empty entry 0.</summary>
    public static int Count => Names.Count;
}
