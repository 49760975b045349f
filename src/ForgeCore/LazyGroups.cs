using System.Reflection;
using HarmonyLib;

namespace ForgeCore;

/// <summary>
/// A mod's Harmony patch classes, held apart by group: each group's are put in once, and never taken out again, so patches that only some setups need are not put in on the rest.
///
/// The assembly's types are sorted into groups once, at the first <see cref="Ensure"/>.
/// </summary>
public sealed class LazyGroups<TGroup> where TGroup : struct, Enum
{
    private readonly string _modId;
    private readonly Func<Type, TGroup?> _groupOf;
    private readonly Action<TGroup, Type, Exception> _onFail;
    private readonly Assembly _assembly;

    // Everything the assembly has, by group, sorted once at the first `Ensure`.
    private Dictionary<TGroup, List<Type>>? _types;
    /// <summary>
    /// Created only when a group with types is first put in.
    /// </summary>
    private Harmony? _harmony;
    // Set first, so a group is never put in twice.
    private readonly HashSet<TGroup> _on = new HashSet<TGroup>();

    internal LazyGroups(string modId, Assembly assembly, Func<Type, TGroup?> groupOf, Action<TGroup, Type, Exception> onFail)
    {
        _modId = modId;
        _assembly = assembly;
        _groupOf = groupOf;
        _onFail = onFail;
    }

    /// <summary>Whether <paramref name="group"/> has already been put on.</summary>
    public bool Has(TGroup group) => _on.Contains(group);

    /// <summary>
    /// Puts a group's patch classes in, the first time.
    ///
    /// True if the group was put in now and every class in it patched; false if it was already on, or if a class failed, after the failure handler has been handed that class.
    /// </summary>
    public bool Ensure(TGroup group)
    {
        // The group is marked first, so a failing class is not retried on a later call, and
        // re-entry stops here.
        if (!_on.Add(group)) return false;
        // Scanning waits for the first call, so `groupOf` never runs before a group is wanted.
        _types ??= Scan();
        bool whole = true;
        // A group with no classes still counts as put in, and returns true.
        if (_types.TryGetValue(group, out var list))
        {
            _harmony ??= new Harmony(_modId);
            foreach (var type in list)
                try { _harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { whole = false; _onFail(group, type, e); }
        }
        return whole;
    }

    private Dictionary<TGroup, List<Type>> Scan()
    {
        var map = new Dictionary<TGroup, List<Type>>();
        foreach (var type in AccessTools.GetTypesFromAssembly(_assembly))
        {
            var group = _groupOf(type);
            // A type `groupOf` maps to null belongs to no group and is never patched.
            if (group is { } g) (map.TryGetValue(g, out var list) ? list : map[g] = new List<Type>()).Add(type);
        }
        return map;
    }
}
