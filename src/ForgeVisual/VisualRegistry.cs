using BepInEx.Logging;

namespace ForgeVisual;

/// <summary>
/// The platform's own names for things a pack provides: pack and item names checked the way the core library checks them, plus the two namespaces no
/// mod may claim, all in one place so every registry validates the same way.
/// </summary>
internal static class VisualNames
{
    /// <summary>The game's own catalog, which no pack may claim.</summary>
    internal const string Game = "Game";

    /// <summary>This library's own namespace, open only to built-in packs.</summary>
    internal const string Forge = "Forge";

    /// <summary>The pack's reason or null - the game's own catalog can never be overwritten from a mod.</summary>
    internal static string? CheckPack(string pack, bool builtIn = false) => ForgeCore.PackNames.CheckPack(pack) ?? (string.Equals(pack, Game, StringComparison.OrdinalIgnoreCase)
        ? "'Game' is the game's own catalog"
        : !builtIn && string.Equals(pack, Forge, StringComparison.OrdinalIgnoreCase) ? $"'{Forge}' is this library's own namespace" : null);

    /// <summary>
    /// "item" is the word the core library's sentence uses for the name.
    /// </summary>
    internal static string? CheckItem(string item) => ForgeCore.PackNames.CheckItem(item, "item");

    /// <summary>
    /// Pack "Forge" and item "Rifle" give "Forge:Rifle".
    /// </summary>
    internal static string Join(string pack, string item) => pack + ":" + item;

    /// <summary>True with both sides valid, else the first rule broken, named by what it was handed.</summary>
    internal static bool TrySplit(string name, out string pack, out string item, out string why) => ForgeCore.PackNames.TrySplit(name, "item", out pack, out item, out why);
}

/// <summary>names to handed values, registration order kept: the one table several libraries grew by hand, so declaring the same name twice fails the same way in each.</summary>
internal sealed class NameTable<T> where T : class
{
    private readonly Dictionary<string, T> _byName = new(StringComparer.Ordinal);
    private readonly List<string> _names = new();

    internal int Count => _byName.Count;

    internal IReadOnlyList<string> Names => _names;

    /// <summary>Null on success; the reason on a bad name or a duplicate.</summary>
    internal string? Add(string name, T value)
    {
        if (!VisualNames.TrySplit(name, out _, out _, out string why))
        {
            return why;
        }

        // Ordinal comparison: names that differ only in case are separate entries.
        if (_byName.ContainsKey(name))
        {
            return $"'{name}' is already registered";
        }

        // Dictionary and list change together, so Names keeps registration order.
        _byName.Add(name, value);
        _names.Add(name);
        return null;
    }

    /// <summary>
    /// A null name is a miss, with value null.
    /// </summary>
    internal bool TryGet(string? name, out T? value) => name is not null ? _byName.TryGetValue(name, out value) : (value = null) is null && false;

    internal bool Remove(string name)
    {
        bool removed = _byName.Remove(name);
        if (removed)
        {
            // List removal is linear in the number of names.
            _names.Remove(name);
        }

        return removed;
    }
}

/// <summary>
/// What asking for an unregistered visual reports, once per kind and name: a name asked for at every spawn would otherwise be reported again for every
/// instance of it.
/// </summary>
internal static class Missing
{
    /// <summary>
    /// HashSet.Add is true only the first time. The set is never cleared, so each (kind, name) pair
    /// reports once per process.
    /// </summary>
    internal static bool First(string kind, string name) => Reported.Add((kind, name));

    /// <summary>Tells apart a pack the owning mod isn't installed from a pack that has no such item; a bad name's own sentence when the name doesn't split.</summary>
    internal static string Why(string name, Func<string, bool> packKnown, string kind)
    {
        if (!VisualNames.TrySplit(name, out string pack, out _, out string brokenWhy))
        {
            return brokenWhy;
        }

        // For example: "no pack X is registered…" when the owning mod is absent, else "pack X has
        // no weapon 'X:Y'".
        return !packKnown(pack) ? "no pack " + pack + " is registered (is the mod that owns it installed?)" : "pack " + pack + " has no " + kind + " '" + name + "'";
    }

    private static readonly HashSet<(string Kind, string Name)> Reported = new();
}
