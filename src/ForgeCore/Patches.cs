using System.Reflection;
using HarmonyLib;

namespace ForgeCore;

/// <summary>
/// Harmony, once. ForgeCore's own modules patch through here, and mods get lazy patch sets and patch groups from here.
/// </summary>
public static class Patches
{
    /// <summary>
    /// All of ForgeCore's own modules share this one Harmony id, so `Set` can take a single patch
    /// method off without touching other mods' patches on the same target.
    /// </summary>
    private static readonly HarmonyLib.Harmony Harmony = new HarmonyLib.Harmony("EvtaNix.ForgeCore");

    // What each module cannot be patched with. Startup fills this in; `Ensure` and `Set` read it and refuse a module that is in here.
    private static readonly Dictionary<string, string> Missing = new Dictionary<string, string>(StringComparer.Ordinal);

    // Modules whose patches are in for the whole game.
    private static readonly HashSet<string> Applied = new HashSet<string>(StringComparer.Ordinal);
    // The kinds each module set through `Set` currently has in. No entry reads as None.
    private static readonly Dictionary<string, PatchKinds> On = new Dictionary<string, PatchKinds>(StringComparer.Ordinal);

    // Every patch a class declares, the kinds among them, and whether a postfix or finalizer of it takes `__state`.
    private static readonly Dictionary<Type, (Fix[] Fixes, PatchKinds Kinds, bool HasState)> Classes = new Dictionary<Type, (Fix[], PatchKinds, bool)>();

    /// <summary>
    /// One patch method of a class: its kind, the method, and the methods it targets.
    /// </summary>
    internal sealed record Fix(PatchKinds Kind, MethodInfo Method, MethodBase[] Targets);

    /// <summary>A mod's patches, put in lazily and once, under the mod's id.</summary>
    public static LazyPatches Lazy(string modId, Action<HarmonyLib.Harmony> install)
    {
        // Blank ids are refused here rather than later, since the id becomes the Harmony id the
        // patches are put in under.
        if (string.IsNullOrWhiteSpace(modId)) throw new ArgumentException("Name the mod (its plugin GUID).", nameof(modId));
        return new LazyPatches(modId, install ?? throw new ArgumentNullException(nameof(install)));
    }

    /// <summary>A mod's patch classes, sorted into groups by <paramref name="groupOf"/> and put in a group at a time.</summary>
    public static LazyGroups<TGroup> Groups<TGroup>(string modId, Assembly assembly, Func<Type, TGroup?> groupOf, Action<TGroup, Type, Exception> onFail) where TGroup : struct, Enum
    {
        if (string.IsNullOrWhiteSpace(modId)) throw new ArgumentException("Name the mod (its plugin GUID).", nameof(modId));
        return new LazyGroups<TGroup>(modId, assembly ?? throw new ArgumentNullException(nameof(assembly)), groupOf ?? throw new ArgumentNullException(nameof(groupOf)), onFail ?? throw new ArgumentNullException(nameof(onFail)));
    }

    /// <summary>Checks that the game still has every method a module patches; a module with a missing target is recorded in <see cref="Missing"/> and logged.</summary>
    internal static void CheckTargets()
    {
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        bool loadedReferences = false;
        // A module may list several targets; each missing one overwrites the module's entry, so
        // only the last missing target is named.
        foreach (var (module, targets) in Modules.Patched)
        {
            foreach (var target in targets)
            {
                Type? type = null;
                foreach (var assembly in assemblies)
                    if ((type = assembly.GetType(target.Type, false)) != null) break;
                // Once only: load what ForgeCore references, then look again.
                if (type == null && !loadedReferences)
                {
                    // Loading references is tried at most once per check, however many targets
                    // miss, to keep a missing target from reloading everything each time.
                    loadedReferences = true;
                    foreach (var reference in typeof(Patches).Assembly.GetReferencedAssemblies())
                        try { Assembly.Load(reference); }
                        catch (Exception e) when (e is IOException || e is BadImageFormatException) { }
                    assemblies = AppDomain.CurrentDomain.GetAssemblies();
                    foreach (var assembly in assemblies)
                        if ((type = assembly.GetType(target.Type, false)) != null) break;
                }
                // Only the method's name is matched, in the type's own declared methods, so an
                // overload with other parameters still counts as present.
                if (type == null || !AccessTools.GetDeclaredMethods(type).Exists(method => method.Name == target.Method))
                {
                    Missing[module] = target.Type + "." + target.Method;
                    Plugin.Logger.Error("core-module-unavailable-game", $"ForgeCore module {module} is unavailable: the game has no {target.Type}.{target.Method}.");
                }
            }
        }
    }

    /// <summary>Puts a module's patches in for good, the first time it is asked for.</summary>
    internal static void Ensure(string module, Type patches)
    {
        // Applied is checked before Missing, so a module already in stays usable even if a later
        // check records it as missing.
        if (Applied.Contains(module)) return;
        if (Missing.TryGetValue(module, out var why)) throw new InvalidOperationException($"ForgeCore module {module} is unavailable: {why} cannot be patched.");
        Harmony.PatchAll(patches);
        // Recorded only after `PatchAll` returns; a throw leaves the module unrecorded, so the
        // next call tries again.
        Applied.Add(module);
    }

    /// <summary>Brings a module's patches in, or takes them off again, to the wanted kinds, and returns the kinds now in.</summary>
    internal static PatchKinds Set(string module, Type patches, PatchKinds wanted)
    {
        var (fixes, declared, hasState) = Class(patches);
        // Kinds the class does not declare are dropped, so asking for them changes nothing and the
        // result shows what is really in.
        wanted &= declared;
        // A postfix or finalizer that reads `__state` needs the prefix that writes it.
        if (hasState && (wanted & (PatchKinds.Postfix | PatchKinds.Finalizer)) != 0) wanted |= PatchKinds.Prefix;
        // With no entry, `wasWanted` is the default, None.
        On.TryGetValue(module, out var wasWanted);
        // Asking again for what is already in costs no Harmony work.
        if (wanted == wasWanted) return wasWanted;
        // Only adding kinds is refused for a missing module; taking kinds off still works.
        if ((wanted & ~wasWanted) != 0 && Missing.TryGetValue(module, out var why)) throw new InvalidOperationException($"ForgeCore module {module} is unavailable: {why} cannot be patched.");

        // All of it, or none of it: what went in is remembered, so a failure can take it off again.
        var added = new List<(MethodBase Method, MethodInfo Patch)>();
        try
        {
            // Each target is patched once with all its new patch methods together, even when
            // several fixes share it.
            foreach (var method in fixes.SelectMany(fix => fix.Targets).Distinct())
            {
                var processor = Harmony.CreateProcessor(method);
                int drawn = 0;
                foreach (var fix in fixes)
                    if ((wanted & ~wasWanted & fix.Kind) != 0 && Array.IndexOf(fix.Targets, method) >= 0)
                    {
                        var patch = new HarmonyMethod(fix.Method);
                        switch (fix.Kind)
                        {
                            case PatchKinds.Prefix: processor.AddPrefix(patch); break;
                            case PatchKinds.Postfix: processor.AddPostfix(patch); break;
                            default: processor.AddFinalizer(patch); break;
                        }
                        added.Add((method, fix.Method));
                        drawn++;
                    }
                // A target with nothing new drawn is not repatched.
                if (drawn > 0) processor.Patch();
            }
        }
        catch
        {
            // Each patch that went in comes off again; one that cannot is logged and the rest are still tried.
            foreach (var (method, patch) in added) try { Harmony.Unpatch(method, patch); } catch (Exception e) { Plugin.Logger.ErrorOnce("core-module-could-not-take-failed-patch", $"ForgeCore module {module} could not take a failed patch off {method.Name}: {e}"); }
            // `On` is left unchanged on failure, so the module still reads as having its old
            // kinds.
            throw;
        }
        // Kinds no longer wanted come off.
        foreach (var fix in fixes) if ((wasWanted & ~wanted & fix.Kind) != 0) foreach (var method in fix.Targets) Harmony.Unpatch(method, fix.Method);
        On[module] = wanted;
        return wanted;
    }

    /// <summary>Everything a class asks of Harmony, read once and cached.</summary>
    internal static (Fix[] Fixes, PatchKinds Kinds, bool HasState) Class(Type patches)
    {
        // The cache is never cleared: a class is read once per process, including any
        // `TargetMethods` call.
        if (Classes.TryGetValue(patches, out var known)) return known;

        var fixes = new List<Fix>();
        bool hasState = false;
        // The class's own Harmony attributes apply to every patch method in it, merged with the method's.
        var defaults = HarmonyMethodExtensions.GetFromType(patches);
        foreach (var method in AccessTools.GetDeclaredMethods(patches))
        {
            var kind = method.IsDefined(typeof(HarmonyPrefix), false) ? PatchKinds.Prefix
                : method.IsDefined(typeof(HarmonyPostfix), false) ? PatchKinds.Postfix
                : method.IsDefined(typeof(HarmonyFinalizer), false) ? PatchKinds.Finalizer : PatchKinds.None;
            if (kind == PatchKinds.None) continue;
            // A postfix or finalizer that takes `__state` depends on the prefix.
            if (kind != PatchKinds.Prefix && Array.Exists(method.GetParameters(), parameter => parameter.Name == "__state")) hasState = true;
            fixes.Add(new Fix(kind, method, Targets(patches, HarmonyMethod.Merge(defaults.Concat(HarmonyMethodExtensions.GetFromMethod(method)).ToList()))));
        }
        PatchKinds kinds = PatchKinds.None;
        foreach (var fix in fixes) kinds |= fix.Kind;
        // Assigning and returning in one step caches exactly the tuple the caller gets.
        return Classes[patches] = (fixes.ToArray(), kinds, hasState);
    }

    // Where a patch declaration points: the method its attributes name, or what the class's TargetMethods returns when they name no type.
    private static MethodBase[] Targets(Type patches, HarmonyMethod info)
    {
        if (info.declaringType == null)
            return ((IEnumerable<MethodBase>)AccessTools.DeclaredMethod(patches, "TargetMethods", null, null).Invoke(null, null)).ToArray();
        var target = info.methodType == MethodType.Getter ? AccessTools.DeclaredPropertyGetter(info.declaringType, info.methodName)
            : info.argumentTypes == null ? AccessTools.DeclaredMethod(info.declaringType, info.methodName)
            : AccessTools.DeclaredMethod(info.declaringType, info.methodName, info.argumentTypes);
        // A named target that does not resolve throws, rather than patching nothing.
        return new MethodBase[] { target ?? throw new MissingMethodException(info.declaringType.FullName, info.methodName) };
    }
}
