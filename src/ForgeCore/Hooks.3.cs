/*
 * Screens, claims and installs hooks on game methods. Unsupported checks native IL2CPP targets and
 * caches a prologue verdict for each method in Entries. A target is then claimed through
 * HookOwners (Own) or recorded in Observers (Observe), prepared by HookBridge, and patched by a
 * per-owner Harmony writer. If preparation or patching fails, each installer releases its claim,
 * removes its own writer's patches and rethrows. Resolve runs during Harmony's patcher resolution
 * and refuses a rejected native target when a Forge assembly is on the stack. Managed methods get
 * a manually applied MonoMod ILHook instead, and Observe and Wrap return Removal tokens that undo
 * their work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Il2CppInterop.Common;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using HarmonyLib;
using HarmonyLib.Public.Patching;

namespace ForgeCore;

/// <summary>
/// Ownership and support of Harmony targets.
/// </summary>
public static class Hooks
{
    /// <summary>
    /// Declares native hooks for <paramref name="owner"/> on <paramref name="target"/>.
    /// </summary>
    public static void Own(string owner, MethodBase target, IReadOnlyList<HookPart> parts)
    {
        Validate(owner, target);
        // Every part must be non-null and carry at least one of prefix, postfix or finalizer; one
        // empty part refuses the whole list before anything is claimed.
        if (parts == null || parts.Count == 0
            || parts.Any(part =>
                part == null ||
                part.Prefix == null && part.Postfix == null && part.Finalizer == null))
        {
            throw new ArgumentException("native-hook-declaration-invalid");
        }
        // Screening runs before claiming, so an unsupported target leaves no ownership record
        // behind.
        var unsupported = Unsupported(target);
        if (unsupported != null) throw new NotSupportedException(unsupported);
        // claim before bridge preparation
        var refused = HookOwners.Claim(owner, target, Signature(parts));
        // An empty refusal returns without preparing or patching; any other non-null refusal is
        // thrown.
        if (refused == "") return;
        if (refused != null) throw new NotSupportedException(refused);
        // The writer id is per owner, so the rollback below and Disown remove only this owner's
        // patches.
        var harmony = Writer("ForgeCore.Hooks/" + owner);
        try
        {
            HookBridge.Prepare(target);
            foreach (var part in parts)
            {
                // Parts are patched one call at a time; if a later part throws, earlier ones are
                // already applied and are removed by the Unpatch below.
                harmony.Patch(target, part.Prefix, part.Postfix, null, part.Finalizer);
            }
        }
        catch
        {
            // The claim is released first, so the target can be claimed again even if Unpatch
            // fails; that failure is logged once and the original exception is rethrown.
            HookOwners.Release(owner, target);
            try
            {
                harmony.Unpatch(target, HarmonyPatchType.All, harmony.Id);
            }
            catch (Exception fail)
            {
                Plugin.Logger.ErrorOnce("core-hooks-could-not-be-taken-off",
                    "Hooks of " + owner + " on " + Name(target) + " could not be taken off after a failed patch: " + fail);
            }
            throw;
        }
        // Reached only after success; logs a target whose patch info now names more than one
        // package.
        Check(target);
    }

    /// <summary>
    /// Removes Forge's native hooks from <paramref name="owner"/> on <paramref name="target"/>,
    /// and forgets the claim.
    /// </summary>
    public static void Disown(string owner, MethodBase target)
    {
        Validate(owner, target);
        // A caller that is not the recorded owner returns silently without unpatching.
        if (HookOwners.OwnerOf(target) != owner) return;
        var harmony = Writer("ForgeCore.Hooks/" + owner);
        // Unpatching precedes release, so if Unpatch throws the claim stays in place.
        harmony.Unpatch(target, HarmonyPatchType.All, harmony.Id);
        HookOwners.Release(owner, target);
    }

    /// <summary>
    /// The package that owns <paramref name="target"/>'s native hooks, else null.
    /// </summary>
    public static string OwnerOf(MethodBase target)
    {
        return HookOwners.OwnerOf(target ?? throw new ArgumentNullException("target"));
    }

    /// <summary>
    /// A reason a native hook cannot be accepted for <paramref name="owner"/>, else
    /// null. Read before declaring, to degrade.
    /// </summary>
    public static string Refusal(string owner, MethodBase target)
    {
        Validate(owner, target);
        // Only a runtime-supported target goes on to ask HookOwners whether this owner may claim
        // it.
        return Unsupported(target) ?? HookOwners.Refusal(owner, target);
    }

    /// <summary>
    /// A reason <paramref name="target"/> cannot take native hooks of this IL2CPP runtime,
    /// else null.
    /// </summary>
    public static string Unsupported(MethodBase target)
    {
        // Managed targets have nothing to screen and count as supported.
        if (!HookBridge.Il2Cpp(target ?? throw new ArgumentNullException("target")))
        {
            return null;
        }
        var refused = Entry(target);
        if (refused != null) return refused;
        try
        {
            // A target needing by-ref repairs is refused when no bridge generator exists; a
            // NotSupportedException raised while computing repairs becomes the refusal text
            // instead of propagating.
            return HookByRef.Repairs(target).Count != 0
                && HookBridgeBackend.Generator() is null
                ? "native-hook-bridge-backend-unavailable"
                : null;
        }
        catch (NotSupportedException fail)
        {
            return fail.Message;
        }
    }

    private static string Entry(MethodBase target)
    {
        // A cached verdict wins, including a cached null acceptance.
        if (Entries.TryGetValue(target, out var rejection))
        {
            return rejection;
        }
        // An uncached target Harmony already patches is accepted without reading native bytes and
        // without caching.
        return Harmony.GetPatchInfo(target) is null ? Read(target) : null;
    }

    /// <summary>
    /// Runs for every Harmony patch resolution, including calls not made through this class.
    /// </summary>
    internal static void Resolve(object sender, PatchManager.PatcherResolverEventArgs args)
    {
        var target = args.Original;
        if (!HookBridge.Il2Cpp(target)) return;
        // Unlike Entry, this reads the prologue even when patch info already exists.
        var rejection = Entries.TryGetValue(target, out var known)
            ? known
            : Read(target);
        // An accepted target, or a request with no Forge assembly on the stack, resolves normally.
        if (rejection is null || FromForge() is not { } forge) return;
        if (PatchManager.GetPatchInfo(target) is { } patches)
        {
            // Patches are copied to an array first because RemovePatch changes the lists being
            // enumerated; every kind is stripped before the throw.
            foreach (var patch in patches.prefixes.Concat(patches.postfixes)
                .Concat(patches.finalizers).Concat(patches.transpilers)
                .Concat(patches.ilmanipulators).ToArray())
            {
                patches.RemovePatch(patch.PatchMethod);
            }
        }
        Plugin.Logger.Error("native-hook-prologue-refused",
            "package=" + forge + " target=" + Name(target) + " reason=" + rejection);
        throw new NotSupportedException(rejection + " target=" + Name(target));
    }

    private static string FromForge()
    {
        // Skipping two frames leaves out this method and Resolve; the first assembly whose name
        // starts with Forge (ordinal, case-sensitive) is returned.
        foreach (var frame in new StackTrace(2, false).GetFrames())
        {
            var name = frame.GetMethod()?.DeclaringType?.Assembly.GetName().Name;
            if (name is not null && name.StartsWith("Forge", StringComparison.Ordinal))
            {
                return name;
            }
        }
        return null;
    }

    private static string Read(MethodBase target)
    {
        string rejection;
        var pointerField = Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(target);
        // The field holds a pointer to the method info pointer; zero at either level means no
        // native body to inspect.
        var container = (IntPtr)pointerField.GetValue(null)!;
        var method = container == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(container);
        if (method == IntPtr.Zero)
        {
            rejection = "native-body-unavailable";
        }
        else
        {
            // A fixed 32-byte window from the start of the native body is what
            // HookPrologue.Rejection judges.
            var code = new byte[32];
            Marshal.Copy(method, code, 0, code.Length);
            rejection = HookPrologue.Rejection(code);
        }
        // Callers reach Read only for targets absent from Entries, and nothing removes entries, so
        // each target's first verdict stays for the process lifetime.
        Entries.Add(target, rejection);
        return rejection;
    }

    /// <summary>
    /// Watches <paramref name="target"/> on IL2CPP under <paramref name="owner"/> and
    /// releases the hook when the token is disposed.
    /// </summary>
    public static IDisposable Observe(string owner, MethodBase target, HookPart part)
    {
        Validate(owner, target);
        if (part == null || part.Prefix == null && part.Postfix == null && part.Finalizer == null)
        {
            throw new ArgumentException("native-hook-observation-invalid");
        }
        var unsupported = Unsupported(target);
        if (unsupported != null) throw new NotSupportedException(unsupported);
        // claim the slot before any resolver or detour failure
        if (!Observers.Add((owner, target))) throw new NotSupportedException("native-hook-observation-duplicate");
        // Observations use a different id family from Own, so removing an observation leaves that
        // owner's owned hooks in place.
        var writer = Writer("ForgeCore.Observe/" + owner);
        try
        {
            HookBridge.Prepare(target);
            writer.Patch(target, part.Prefix, part.Postfix, null, part.Finalizer);
        }
        catch
        {
            // Freeing the pair first lets the owner retry even if the Unpatch below fails.
            Observers.Remove((owner, target));
            try
            {
                writer.Unpatch(target, HarmonyPatchType.All, writer.Id);
            }
            catch (Exception fail)
            {
                Plugin.Logger.ErrorOnce("core-observer-could-not-be-taken-off",
                    "Observer " + owner + " on " + Name(target) + " could not be taken off after a failed patch: " + fail);
            }
            throw;
        }
        // If Unpatch throws, the pair stays recorded and the token can be disposed again.
        return new Removal(() =>
        {
            writer.Unpatch(target, HarmonyPatchType.All, writer.Id);
            Observers.Remove((owner, target));
        });
    }

    /// <summary>
    /// Observes one Harmony patch class' targets on IL2CPP ( its prefix/postfix/
    /// finalizer pass through unchanged).
    /// </summary>
    public static IDisposable ObserveClass(string owner, Type patches)
    {
        // Item1 holds the fixes; each distinct target across them gets one observation combining
        // its prefix, postfix and finalizer fixes.
        var fixes = ForgeCore.Patches.Class(patches ?? throw new ArgumentNullException("patches")).Item1;
        var taken = new List<IDisposable>();
        try
        {
            foreach (var target in fixes.SelectMany(fix => fix.Targets).Distinct())
            {
                taken.Add(Observe(owner, target, new HookPart(
                    Find(fixes, target, PatchKinds.Prefix),
                    Find(fixes, target, PatchKinds.Postfix),
                    Find(fixes, target, PatchKinds.Finalizer))));
            }
        }
        catch
        {
            // Any failure, including Find throwing on two same-kind fixes for one target, disposes
            // the observations already taken before rethrowing.
            foreach (var removed in taken) removed.Dispose();
            throw;
        }
        return new Removal(() =>
        {
            foreach (var removed in taken) removed.Dispose();
        });
    }

    // The single fix of this kind that names the target, or none.
    private static HarmonyMethod Find(ForgeCore.Patches.Fix[] fixes, MethodBase target, PatchKinds kind)
    {
        // SingleOrDefault gives null when no fix matches and throws when two or more do.
        return fixes.Where(fix => fix.Kind == kind && Array.IndexOf(fix.Targets, target) >= 0)
            .Select(fix => new HarmonyMethod(fix.Method))
            .SingleOrDefault();
    }

    /// <summary>
    /// Wraps a managed <paramref name="target"/> with an IL hook under
    /// <paramref name="owner"/>, released when the token is disposed.
    /// </summary>
    public static IDisposable Wrap(string owner, MethodInfo target, HookPart part)
    {
        Validate(owner, target);
        if (part == null || part.Prefix == null && part.Postfix == null && part.Finalizer == null)
        {
            throw new ArgumentException("managed-hook-declaration-invalid");
        }
        // Only one wrap per method regardless of owner; the message names the existing owner.
        if (Wrapped.TryGetValue(target, out var existing))
        {
            throw new NotSupportedException("managed-hook-declaration-conflict existing=" + existing);
        }
        var id = "ForgeCore.Observe/" + owner;
        var patch = new PatchInfo
        {
            prefixes = AsPatches(part.Prefix, id),
            postfixes = AsPatches(part.Postfix, id),
            finalizers = AsPatches(part.Finalizer, id)
        };
        // ManualApply defers installation to the Apply inside the try, so a failed or unverified
        // install is disposed here.
        var hook = new ILHook(target, context => HarmonyManipulator.Manipulate(target, patch, context),
            new ILHookConfig { ManualApply = true });
        try
        {
            hook.Apply();
            if (!hook.IsValid || !hook.IsApplied)
            {
                throw new InvalidOperationException("managed-hook-ilwrapper-installation-unverified");
            }
        }
        catch
        {
            hook.Dispose();
            throw;
        }
        // Recorded only after a verified install.
        Wrapped.Add(target, owner);
        return new Removal(() =>
        {
            // If the hook still reports applied after Dispose, the token throws and keeps both the
            // Wrapped entry and its action, so disposing again retries.
            hook.Dispose();
            if (hook.IsApplied)
            {
                throw new InvalidOperationException("managed-hook-removal-unverified");
            }
            Wrapped.Remove(target);
        });
    }

    /// <summary>
    /// Reports every game method whose hooks belong to more than one package.
    /// </summary>
    internal static void CheckAll()
    {
        // Every shared method HookOwners returns is logged, without the once-only filtering Check
        // applies through Reported.
        foreach (var reported in HookOwners.Shared(Patches))
        {
            Plugin.Logger.Error("native-hook-method-shared", reported + " (one game method belongs to one package; the others must subscribe to its owner).");
        }
    }

    private static void Check(MethodBase target)
    {
        var packages = HookOwners.Packages(Patches(target));
        // Reported.Add succeeds only once per target, so each shared method is logged at most
        // once.
        if (packages.Count > 1 && Reported.Add(target))
        {
            Plugin.Logger.Error("native-hook-method-shared", Name(target) + ": " + string.Join(", ", packages) + " (one game method belongs to one package; the others must subscribe to its owner).");
        }
    }

    private static IEnumerable<(string owner, MethodInfo method)> Patches(MethodBase target)
    {
        var info = Harmony.GetPatchInfo(target);
        if (info is null) return Enumerable.Empty<(string, MethodInfo)>();
        // Each patch of every kind contributes its Harmony owner id and patch method; an unpatched
        // target yields nothing.
        return info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers)
            .Concat(info.Transpilers).Concat(info.ILManipulators)
            .Select(patch => (patch.owner, patch.PatchMethod));
    }

    // One stable writer per id, so its Unpatch can remove exactly what it put in.
    private static readonly Dictionary<string, Harmony> Writers = new Dictionary<string, Harmony>(StringComparer.Ordinal);

    private static Harmony Writer(string id)
    {
        // Writers are created on first use and never removed.
        if (!Writers.TryGetValue(id, out var harmony)) Writers.Add(id, harmony = new Harmony(id));
        return harmony;
    }

    // One patch entry for the method under the id, or none.
    internal static Patch[] AsPatches(HarmonyMethod? method, string id)
    {
        // A null method yields an empty array, so a missing phase adds no patch; the index given
        // is always 0.
        return method != null ? new[] { new Patch(method, 0, id) } : Array.Empty<Patch>();
    }

    private static void Validate(string owner, MethodBase target)
    {
        // Owners need a non-whitespace character and at most 128 characters, since they become
        // part of Harmony ids.
        if (string.IsNullOrWhiteSpace(owner) || owner.Length > 128)
        {
            throw new ArgumentException("native-hook-declaration-invalid owner");
        }
        if (target == null) throw new ArgumentNullException("target");
        // Abstract methods and open generic methods are refused before any lookup.
        if (target.IsAbstract || target.ContainsGenericParameters)
        {
            throw new NotSupportedException("native-hook-target-declaration-invalid");
        }
    }

    // Every observable feature of a hook set: identity, phase, priority, and
    // before/after constraints.
    private static string Signature(IReadOnlyList<HookPart> parts)
    {
        // Example: one part with prefix Mod.Fix.Pre, priority 400, before list {a}, no after list
        // and no other phases gives pre:Mod.Fix.Pre@400<a>;| so part order and boundaries change
        // the text.
        var text = new StringBuilder();
        foreach (var part in parts)
        {
            Append("pre", part.Prefix, text);
            Append("post", part.Postfix, text);
            Append("fin", part.Finalizer, text);
            text.Append('|');
        }
        return text.ToString();
    }

    internal static string Name(MethodBase target)
    {
        // A method with no declaring type gets a leading dot, as in .Invoke.
        return target.DeclaringType?.FullName + "." + target.Name;
    }

    private static void Append(string phase, HarmonyMethod? method, StringBuilder text)
    {
        if (method == null) return;
        // Null before or after lists are written as empty, so null and an empty array give the
        // same text.
        text.Append(phase).Append(':').Append(method.method.DeclaringType?.FullName).Append('.').Append(method.method.Name)
            .Append('@').Append(method.priority)
            .Append('<').Append(string.Join(",", method.before ?? Array.Empty<string>())).Append('>')
            .Append(string.Join(",", method.after ?? Array.Empty<string>())).Append(';');
    }

    private sealed class Removal : IDisposable
    {
        private Action? _remove;

        internal Removal(Action remove) => _remove = remove;

        public void Dispose()
        {
            var remove = _remove;
            if (remove is null)
            {
                return;
            }
            // The action is cleared only after it returns, so a throwing removal leaves the token
            // able to retry, and later calls do nothing.
            remove();
            _remove = null;
        }
    }

    /// <summary>
    /// Keyed by owner and target together: different owners may observe one method, but each owner
    /// only once.
    /// </summary>
    private static readonly HashSet<(string, MethodBase)> Observers = new HashSet<(string, MethodBase)>();
    // One wrap per method, with its owner.
    private static readonly Dictionary<MethodBase, string> Wrapped = new Dictionary<MethodBase, string>();
    private static readonly HashSet<MethodBase> Reported = new HashSet<MethodBase>();
    // the prologue rejection read first for each target (null: accepted)
    private static readonly Dictionary<MethodBase, string?> Entries = new Dictionary<MethodBase, string?>();
}
