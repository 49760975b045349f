using System;
using HarmonyLib;

namespace ForgeCore;

/// <summary>
/// Hooks of one mod that are put up the first time a feature asks for them.
/// </summary>
/// <remarks>
/// A throw while putting them up is logged once and leaves the feature unpatched, rather than failing the mod.
/// </remarks>
public sealed class LazyPatches
{
    private readonly string _modId;
    private readonly Action<Harmony> _install;
    /// <summary>
    /// Set before install runs, so install runs at most once even if it throws, and a nested Ensure
    /// from inside it returns at once.
    /// </summary>
    private bool _tried;

    internal LazyPatches(string modId, Action<Harmony> install)
    {
        _modId = modId;
        _install = install;
    }

    /// <summary>Puts the hooks up, the first time any caller asks; a no-op after.</summary>
    /// <remarks>
    /// The attempt is remembered either way: a hook set that cannot go on turns off the feature it serves,
    /// never the mod.
    /// </remarks>
    public void Ensure()
    {
        if (_tried) { return; }
        _tried = true;
        // The id is the mod id with ".lazy" added, kept apart from other instances that use the
        // bare mod id.
        try { _install(new Harmony(_modId + ".lazy")); }
        catch (Exception fault) { Log.For(_modId).ErrorOnce("core-hooks-could-not-be-put-feature", $"Hooks of {_modId} could not be put on; the feature they serve stays unpatched: {fault}"); }
    }
}

/// <summary>
/// Groups of a mod's own hook classes, each put up the first time something asks for it.
/// </summary>
/// <remarks>
/// Classes install one by one, so a class whose target cannot be patched costs only its own hooks: it
/// is reported to the fail hook and the group's other classes still go up.
/// </remarks>
/// <typeparam name="TGroup">Which group a class belongs to (an enum with the meaning's own names).</typeparam>
internal sealed class LazyGroups<TGroup> where TGroup : struct, Enum
{
    private readonly string _modId;
    private readonly Func<Type, TGroup?> _groupOf;
    private readonly Action<TGroup, Type, Exception> _onFail;

    /// <summary>Each group's classes, scanned on first use.</summary>
    private System.Collections.Generic.Dictionary<TGroup, System.Collections.Generic.List<Type>> _types;
    private Harmony _harmony;
    private readonly System.Collections.Generic.HashSet<TGroup> _on = new();

    internal LazyGroups(string modId, Func<Type, TGroup?> groupOf, Action<TGroup, Type, Exception> onFail)
    {
        _modId = modId;
        _groupOf = groupOf;
        _onFail = onFail;
    }

    /// <summary>Whether the group was asked for (a class that failed to patch does not change this).</summary>
    internal bool Has(TGroup group) => _on.Contains(group);

    /// <summary>Puts the group's hooks up once, the first time anything asks; a no-op after.</summary>
    /// <returns>Whether this first call put every one of the group's classes up; false on every later call.</returns>
    /// <remarks>
    /// A class that throws while patching is handed to the fail hook - the fail hook is what says the
    /// feature is unavailable.
    /// </remarks>
    internal bool Ensure(TGroup group)
    {
        // Marked before patching, so a group whose classes fail is never retried and Has still
        // reports it.
        if (!_on.Add(group)) { return false; }
        // Scanned on the first Ensure; the same map then serves every group.
        _types ??= Scan();
        var ok = true;
        // A group no class names returns true with nothing patched.
        if (_types.TryGetValue(group, out var classes))
        {
            // Created only once some group actually has classes to patch.
            _harmony ??= new Harmony(_modId);
            // Class by class: one whose target cannot be patched throws inside Harmony, and must not cost
            // the group its other classes.
            foreach (var type in classes)
            {
                try { _harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception fault) { ok = false; _onFail(group, type, fault); }
            }
        }
        return ok;
    }

    /// <summary>Which classes of this mod's own carry which group.</summary>
    private System.Collections.Generic.Dictionary<TGroup, System.Collections.Generic.List<Type>> Scan()
    {
        // Every type of this mod's assembly that names a group.
        var found = new System.Collections.Generic.Dictionary<TGroup, System.Collections.Generic.List<Type>>();
        foreach (var type in Patches.OwnTypes)
        {
            var group = _groupOf(type);
            // A null group means the type belongs to no group.
            if (group == null) { continue; }
            if (!found.TryGetValue(group.Value, out var list)) { found[group.Value] = list = new(); }
            // Classes keep the order of OwnTypes, so they install in the assembly's type order.
            list.Add(type);
        }
        return found;
    }
}
