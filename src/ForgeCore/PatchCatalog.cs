using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace ForgeCore;

/// <summary>Which kinds of a <see cref="Patches"/> class's hooks are on, in <see cref="Patches.Set"/>.</summary>
[Flags]
public enum PatchKinds
{
    /// <summary>No kind.</summary>
    None = 0,
    /// <summary>The class's prefixes.</summary>
    Prefix = 1,
    /// <summary>The class's postfixes.</summary>
    Postfix = 2,
    /// <summary>The class's finalizers.</summary>
    Finalizer = 4,
    /// <summary>The hooks that run once the call has left: the postfixes.</summary>
    Epilogue = Postfix,
    /// <summary>The hooks that run when the call throws: the finalizers.</summary>
    Faulted = Finalizer,
}

public static class Patches
{
    /// <summary>
    /// One instance serves Ensure and Set alike; Set takes hooks off by method, so other patches on
    /// the same targets stay.
    /// </summary>
    private static readonly Harmony Harmony = new("EvtaNix.ForgeCore");

    /// <summary>Every module whose game target is missing, with the member it lacks.</summary>
    /// <remarks>
    /// Filled by <see cref="CheckTargets"/>: a module named here is refused with that reason instead of
    /// failing inside Harmony.
    /// </remarks>
    private static readonly Dictionary<string, string> Missing = new(StringComparer.Ordinal);

    /// <summary>Which hooks classes reached Harmony: each one exactly once.</summary>
    private static readonly HashSet<Type> Applied = new();

    /// <summary>The kinds each module has on.</summary>
    private static readonly Dictionary<string, PatchKinds> On = new(StringComparer.Ordinal);

    /// <summary>What was read of a patch class: its hooks, the kinds they hold, and whether a non-prefix hook reads __state.</summary>
    private static readonly Dictionary<Type, (Fix[] Fixes, PatchKinds Kinds, bool HasState)> Classes = new();

    /// <remarks>
    /// One hook of a patch class, with the methods it patches.
    /// </remarks>
    /// <param name="Targets">The methods it patches.</param>
    internal sealed record Fix(PatchKinds Kind, MethodInfo Method, MethodBase[] Targets);

    /// <summary>Every type of this mod's own assembly.</summary>
    internal static Type[] OwnTypes => _ownTypes ??= AccessTools.GetTypesFromAssembly(typeof(Patches).Assembly);

    private static Type[] _ownTypes;

    /// <summary>Hooks of one mod that are put up only when a feature first asks for them.</summary>
    /// <param name="modId">The mod's plugin GUID.</param>
    /// <param name="install">
    /// Puts the hooks up on the Harmony it is given; runs at most once, and a throw is logged rather than raised.
    /// </param>
    public static LazyPatches Lazy(string modId, Action<Harmony> install)
    {
        if (string.IsNullOrWhiteSpace(modId)) { throw new ArgumentException("Name the mod (its plugin GUID).", nameof(modId)); }
        // Checked here, so a LazyPatches never holds a null install.
        return new(modId, install ?? throw new ArgumentNullException(nameof(install)));
    }

    /// <summary>
    /// Puts a mod's own hook classes up in groups: one group's hooks go to the game only once someone
    /// asks for that group, and a class that throws when patched is reported to <paramref name="onFail"/>.
    /// </summary>
    internal static LazyGroups<TGroup> Groups<TGroup>(string modId, Func<Type, TGroup?> groupOf, Action<TGroup, Type, Exception> onFail) where TGroup : struct, Enum => new(modId, groupOf, onFail);

    /// <summary>Marks every module whose game target is missing, and logs each one.</summary>
    internal static void CheckTargets()
    {
        // A snapshot of the loaded assemblies, refreshed only after references are loaded.
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        // References are loaded at most once per call, however many targets fail to resolve.
        var loadedReferences = false;
        foreach (var (module, targets) in Modules.Patched)
        {
            foreach (var target in targets)
            {
                Type type = null;
                foreach (var assembly in assemblies)
                {
                    // The first assembly defining the name wins; passing false gives null rather
                    // than a throw when it is absent.
                    if ((type = assembly.GetType(target.Type, false)) != null) { break; }
                }
                if (type == null && !loadedReferences)
                {
                    // The game's assemblies may not be loaded yet: load this mod's references once and look again.
                    loadedReferences = true;
                    foreach (var reference in typeof(Patches).Assembly.GetReferencedAssemblies())
                    {
                        // A reference that cannot be loaded is skipped.
                        try { Assembly.Load(reference); }
                        catch (Exception fault) when (fault is IOException || fault is BadImageFormatException) { }
                    }
                    assemblies = AppDomain.CurrentDomain.GetAssemblies();
                    foreach (var assembly in assemblies)
                    {
                        if ((type = assembly.GetType(target.Type, false)) != null) { break; }
                    }
                }
                // Only the name is compared, so any overload counts; declared methods only, so one
                // found only on a base type counts as missing.
                if (type == null || !AccessTools.GetDeclaredMethods(type).Exists((method) => method.Name == target.Method))
                {
                    // A module with several missing targets keeps the last as its reason, though
                    // each one is logged.
                    Missing[module] = target.Type + "." + target.Method;
                    Plugin.Logger.Error("core-module-unavailable-game", $"ForgeCore module {module} is unavailable: the game has no {target.Type}.{target.Method}.");
                }
            }
        }
    }

    /// <summary>Puts a module's hook class up, once.</summary>
    /// <remarks>
    /// Throws when the module's game target is missing, naming the member it lacks.
    /// </remarks>
    internal static void Ensure(string module, Type patches)
    {
        // Applied is checked before Missing, so a class already put up returns quietly even if its
        // module was marked missing later.
        if (Applied.Contains(patches)) { return; }
        if (Missing.TryGetValue(module, out var reason)) { throw new InvalidOperationException($"ForgeCore module {module} is unavailable: {reason} cannot be patched."); }
        Harmony.PatchAll(patches);
        // Recorded only after PatchAll returns, so a class that threw is tried again on the next
        // call.
        Applied.Add(patches);
    }

    /// <summary>
    /// Sets which kinds of a module's hook class are on: kinds newly wanted are patched, kinds no longer
    /// wanted are taken off. Returns the kinds that are on.
    /// </summary>
    /// <remarks>
    /// <para>Only kinds the class holds count. A class whose non-prefix hook reads <c>__state</c> puts its
    /// prefixes up with them.</para>
    /// <para>Adding kinds throws when the module's game target is missing. A patch that fails takes back
    /// off what this call put on before the fault is raised.</para>
    /// <para>Taking a kind off unpatches each of the class's hooks of that kind from its targets.</para>
    /// </remarks>
    internal static PatchKinds Set(string module, Type patches, PatchKinds wanted)
    {
        // The kinds the class holds, and whether a non-prefix hook reads __state.
        var (fixes, classKinds, hasState) = Class(patches);
        // Kinds the class has no hook of are dropped, so asking for them never counts as a change.
        wanted &= classKinds;
        // A hook that reads __state needs the prefix that sets it.
        if (hasState && (wanted & (PatchKinds.Postfix | PatchKinds.Finalizer)) != 0) { wanted |= PatchKinds.Prefix; }
        On.TryGetValue(module, out var on);
        // Nothing changes: no patching, no unpatching, and On stays as it is.
        if (wanted == on) { return on; }
        // Only added kinds are refused for a missing target; taking kinds off still goes ahead.
        if ((wanted & ~on) is not PatchKinds.None && Missing.TryGetValue(module, out var reason)) { throw new InvalidOperationException($"ForgeCore module {module} is unavailable: {reason} cannot be patched."); }
        // What this call put on, so a failure can take it back off.
        var added = new List<(MethodBase Target, MethodInfo Method)>();
        try
        {
            // Each target is visited once even when several hooks share it, so all its new hooks
            // go in with one Patch.
            foreach (var target in fixes.SelectMany((fix) => fix.Targets).Distinct())
            {
                // Only hooks of newly wanted kinds count: with Prefix on and Prefix|Postfix
                // wanted, wanted & ~on is Postfix, so the prefixes are not added twice.
                if (!Array.Exists(fixes, (fix) => (wanted & ~on & fix.Kind) != 0 && Array.IndexOf(fix.Targets, target) >= 0)) { continue; }
                HookBridge.Prepare(target);
                var processor = Harmony.CreateProcessor(target);
                foreach (var fix in fixes)
                {
                    if ((wanted & ~on & fix.Kind) == 0 || Array.IndexOf(fix.Targets, target) < 0) { continue; }
                    var patch = new HarmonyMethod(fix.Method);
                    switch (fix.Kind)
                    {
                        case PatchKinds.Prefix: processor.AddPrefix(patch); break;
                        case PatchKinds.Postfix: processor.AddPostfix(patch); break;
                        // A Fix never has kind None, so only Finalizer reaches here.
                        default: processor.AddFinalizer(patch); break;
                    }
                    // Recorded as soon as it is added, before the processor patches, so a failing
                    // Patch is also taken back.
                    added.Add((target, fix.Method));
                }
                processor.Patch();
            }
        }
        catch
        {
            // Whatever this call put on goes back off, or it keeps running after the module was refused.
            foreach (var (target, method) in added)
            {
                try { Harmony.Unpatch(target, method); }
                catch (Exception unpatchFault) { Plugin.Logger.ErrorOnce("core-module-could-not-take-failed-patch", $"ForgeCore module {module} could not take a failed patch off {target.Name}: {unpatchFault}"); }
            }
            throw;
        }
        // Removals run only after every addition succeeded; a failure above leaves the old kinds
        // on.
        foreach (var fix in fixes)
        {
            if ((on & ~wanted & fix.Kind) == 0) { continue; }
            foreach (var target in fix.Targets) { Harmony.Unpatch(target, fix.Method); }
        }
        // Recorded last, so a throw anywhere above leaves the module's kinds as they were.
        On[module] = wanted;
        return wanted;
    }

    /// <summary>A patch class's hooks, read once so repeated requests test kinds without reflecting.</summary>
    internal static (Fix[] Fixes, PatchKinds Kinds, bool HasState) Class(Type patches)
    {
        // Only a fully read class is cached; one whose target cannot be resolved throws below and
        // is read again next time.
        if (Classes.TryGetValue(patches, out var cached)) { return cached; }
        var found = new List<Fix>();
        var hasState = false;
        // The class's own [HarmonyPatch] annotations, merged with each hook's own; a hook that names no
        // target of its own takes the class's.
        var classInfo = HarmonyMethodExtensions.GetFromType(patches);
        foreach (var method in AccessTools.GetDeclaredMethods(patches))
        {
            // A method carrying more than one kind attribute counts as the first in this order.
            var kind = method.IsDefined(typeof(HarmonyPrefix), false) ? PatchKinds.Prefix
                : method.IsDefined(typeof(HarmonyPostfix), false) ? PatchKinds.Postfix
                : method.IsDefined(typeof(HarmonyFinalizer), false) ? PatchKinds.Finalizer
                : PatchKinds.None;
            if (kind == PatchKinds.None) { continue; }
            // A non-prefix hook that reads __state needs the class's prefixes on with it.
            if (kind != PatchKinds.Prefix && Array.Exists(method.GetParameters(), (parameter) => parameter.Name == "__state")) { hasState = true; }
            found.Add(new Fix(kind, method, Targets(patches, HarmonyMethod.Merge(classInfo.Concat(HarmonyMethodExtensions.GetFromMethod(method)).ToList()))));
        }
        var all = PatchKinds.None;
        // A class with prefix and postfix hooks gives Prefix|Postfix, which is 3.
        foreach (var fix in found) { all |= fix.Kind; }
        return Classes[patches] = (found.ToArray(), all, hasState);
    }

    /// <summary>The methods a patch names: its own, or the ones its <c>TargetMethods()</c> yields.</summary>
    private static MethodBase[] Targets(Type patches, HarmonyMethod info)
    {
        // No declaring type after merging the annotations means the class must supply
        // TargetMethods.
        if (info.declaringType == null)
        {
            var method = AccessTools.DeclaredMethod(patches, "TargetMethods") ?? throw new MissingMethodException($"{patches.FullName} names no game method: no [HarmonyPatch] target and no TargetMethods()");
            // Invoked as static with no arguments; its sequence is copied once here, and the copy
            // is what gets cached.
            return ((IEnumerable<MethodBase>)method.Invoke(null, null)).ToArray();
        }
        var target = info.methodType == MethodType.Getter ? AccessTools.DeclaredPropertyGetter(info.declaringType, info.methodName)
            : info.argumentTypes == null ? AccessTools.DeclaredMethod(info.declaringType, info.methodName)
            : AccessTools.DeclaredMethod(info.declaringType, info.methodName, info.argumentTypes);
        // A name that resolves to nothing throws, so the class is not cached.
        return new MethodBase[] { target ?? throw new MissingMethodException(info.declaringType.FullName, info.methodName) };
    }
}
