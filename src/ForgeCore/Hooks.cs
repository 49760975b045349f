/*
 * Installs and removes Harmony patches on game methods for named owner packages, and turns away
 * IL2CPP targets whose native code fails the prologue checks. Own and Disown give one package an
 * exclusive claim through HookOwners, patching under the Harmony id ForgeCore.Hooks/ plus the
 * owner. Observe and ObserveClass add unclaimed patches under a separate ForgeCore.Observe/ id.
 * Wrap hooks managed methods through a MonoMod ILHook instead of Harmony's patch store. Each
 * IL2CPP method's native bytes are read once and the verdict is cached in Entries, which Resolve,
 * a patcher-resolver event handler, also applies to patching requested from Forge-named
 * assemblies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using HarmonyLib.Public.Patching;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace ForgeCore
{
    public static class Hooks
    {
        /// <summary>
        /// One Harmony instance per writer id, created on first use by Writer and kept for the
        /// process.
        /// </summary>
        private static readonly Dictionary<string, Harmony> Writers = new(StringComparer.Ordinal);
        /// <summary>
        /// One active observation per owner and method; a second is refused until the first is
        /// disposed.
        /// </summary>
        private static readonly HashSet<(string Owner, MethodBase Target)> Observers = new();
        /// <summary>
        /// Managed methods wrapped by Wrap, mapped to their owner; a method takes one wrapper
        /// whatever the owner.
        /// </summary>
        private static readonly Dictionary<MethodBase, string> Wrapped = new();
        /// <summary>
        /// Methods already logged by Check, so each shared method is reported at most once.
        /// </summary>
        private static readonly HashSet<MethodBase> Reported = new();
        /// <summary>
        /// Cached prologue verdict per IL2CPP method, filled only by Read; a null value means the
        /// method was read and accepted.
        /// </summary>
        private static readonly Dictionary<MethodBase, string> Entries = new();

        public static void Own(string owner, MethodBase target, IReadOnlyList<HookPart> parts)
        {
            Validate(owner, target);
            // Each part must carry at least one of prefix, postfix or finalizer; an empty list or
            // a null part is rejected as well.
            if (parts == null || parts.Count == 0 || parts.Any(part => part == null || part.Prefix == null &&
                part.Postfix == null && part.Finalizer == null))
            {
                throw new ArgumentException("native-hook-declaration-invalid");
            }
            var refused = Unsupported(target);
            if (refused != null) throw new NotSupportedException(refused);
            // An empty string from Claim ends the call without patching, null lets patching go on,
            // and any other text is thrown as the conflict reason.
            var conflict = HookOwners.Claim(owner, target, Signature(parts));
            if (conflict == "") return;
            if (conflict != null) throw new NotSupportedException(conflict);

            var writer = Writer("ForgeCore.Hooks/" + owner);
            try
            {
                HookBridge.Prepare(target);
                // Parts are regrouped by phase and zipped by position, so gaps close up. Example:
                // parts (A,-,-), (-,B,-), (C,-,F) give prefixes [A,C], postfixes [B], finalizers
                // [F] and two Patch calls, (A,B,F) then (C,-,-).
                var prefixes = parts.Select(part => part.Prefix).OfType<HarmonyMethod>().ToArray();
                var postfixes = parts.Select(part => part.Postfix).OfType<HarmonyMethod>().ToArray();
                var finalizers = parts.Select(part => part.Finalizer).OfType<HarmonyMethod>().ToArray();
                for (var index = 0;
                    index < Math.Max(prefixes.Length, Math.Max(postfixes.Length, finalizers.Length));
                    index++)
                {
                    Patch(writer, target, new HookPart(prefixes.ElementAtOrDefault(index),
                        postfixes.ElementAtOrDefault(index), finalizers.ElementAtOrDefault(index)));
                }
            }
            catch
            {
                // Rollback releases the claim, then removes every patch this owner's writer holds
                // on the target, including those from earlier loop passes; a cleanup failure is
                // logged once and the original exception is rethrown.
                HookOwners.Release(owner, target);
                try
                {
                    writer.Unpatch(target, HarmonyPatchType.All, writer.Id);
                }
                catch (Exception cleanup)
                {
                    Plugin.Logger.ErrorOnce("core-hooks-could-not-be-taken-off", "Hooks of " + owner + " on " +
                        Name(target) + " could not be taken off after a failed patch: " + cleanup);
                }
                throw;
            }
            // Runs only after success and flags the method when patches from several owners now
            // sit on it.
            Check(target);
        }

        public static void Disown(string owner, MethodBase target)
        {
            Validate(owner, target);
            // Only the current owner can remove; any other owner, or an unclaimed method, returns
            // without effect.
            if (HookOwners.OwnerOf(target) != owner) return;
            var writer = Writer("ForgeCore.Hooks/" + owner);
            // Unpatch runs before Release, so a throw from Unpatch leaves the claim in place.
            writer.Unpatch(target, HarmonyPatchType.All, writer.Id);
            HookOwners.Release(owner, target);
        }

        public static string OwnerOf(MethodBase target) =>
            HookOwners.OwnerOf(target ?? throw new ArgumentNullException(nameof(target)));

        public static string Refusal(string owner, MethodBase target)
        {
            Validate(owner, target);
            // Target-level reasons take precedence over owner conflicts; null means both checks
            // pass.
            return Unsupported(target) ?? HookOwners.Refusal(owner, target);
        }

        public static string Unsupported(MethodBase target)
        {
            if (!HookBridge.Il2Cpp(target ?? throw new ArgumentNullException(nameof(target)))) return null;
            var cached = Entry(target);
            if (cached != null) return cached;
            try
            {
                // A method needing by-ref repairs can be hooked only when a bridge backend
                // generator exists; a NotSupportedException from these checks becomes the returned
                // reason.
                if (HookByRef.Repairs(target).Count != 0 && HookBridgeBackend.Generator() == null)
                    return "native-hook-bridge-backend-unavailable";
                return null;
            }
            catch (NotSupportedException error) { return error.Message; }
        }

        private static string Entry(MethodBase target)
        {
            if (Entries.TryGetValue(target, out var rejection)) return rejection;
            // A method with Harmony patch info but no cached verdict gets null without its native
            // bytes being read.
            return Harmony.GetPatchInfo(target) == null ? Read(target) : null;
        }

        internal static void Resolve(object sender, PatchManager.PatcherResolverEventArgs args)
        {
            var target = args.Original;
            if (!HookBridge.Il2Cpp(target)) return;
            // Read adds its verdict to Entries, so later resolutions of this method use the cache.
            var rejection = Entries.TryGetValue(target, out var known) ? known : Read(target);
            // Only rejected methods patched from a Forge-named assembly are stopped; accepted
            // methods and requests from other assemblies fall through to normal patching.
            var owner = rejection == null ? null : FromForge();
            if (owner == null) return;
            var info = PatchManager.GetPatchInfo(target);
            if (info != null)
            {
                // ToArray snapshots the patches first because RemovePatch changes the lists being
                // enumerated.
                foreach (var patch in info.prefixes.Concat(info.postfixes).Concat(info.finalizers)
                    .Concat(info.transpilers).Concat(info.ilmanipulators).ToArray())
                    info.RemovePatch(patch.PatchMethod);
            }
            // Shared-body rejections are not logged here because Read logs that case, with its
            // sharers, when it first reads the method.
            if (rejection != "shared-native-method-body")
                Plugin.Logger.Error("native-hook-prologue-refused", "package=" + owner + " target=" + Name(target) +
                    " reason=" + rejection);
            throw new NotSupportedException(rejection + " target=" + Name(target));
        }

        private static string FromForge()
        {
            // Skips this method's own frame and frames of Hooks or its nested types; the first
            // assembly name starting with Forge, compared ordinally, is returned, otherwise null.
            foreach (var frame in new StackTrace(1, false).GetFrames())
            {
                var declaring = frame.GetMethod()?.DeclaringType;
                if (declaring == typeof(Hooks) || declaring?.DeclaringType == typeof(Hooks)) continue;
                var package = declaring?.Assembly.GetName().Name;
                if (package != null && package.StartsWith("Forge", StringComparison.Ordinal)) return package;
            }
            return null;
        }

        private static string Read(MethodBase target)
        {
            string rejection;
            // Finds the generated wrapper's static field holding the native method-info pointer,
            // then dereferences it to reach the native code address.
            var pointerField = Il2CppInterop.Common.Il2CppInteropUtils
                .GetIl2CppMethodInfoPointerFieldForGeneratedMethod(target);
            var holder = (IntPtr)pointerField.GetValue(null);
            var body = holder == IntPtr.Zero ? IntPtr.Zero : System.Runtime.InteropServices.Marshal.ReadIntPtr(holder);
            // A zero at either step is cached as a rejection rather than thrown.
            if (body == IntPtr.Zero)
            {
                rejection = "native-body-unavailable";
            }
            else
            {
                var bytes = new byte[HookPrologue.SnapshotLength];
                System.Runtime.InteropServices.Marshal.Copy(body, bytes, 0, bytes.Length);
                // The shared-body check runs only when the prologue bytes pass.
                rejection = HookPrologue.Rejection(bytes) ?? SharedNativeBodies.Refusal(target, body);
                if (rejection == "shared-native-method-body")
                {
                    var owner = FromForge();
                    if (owner != null)
                    {
                        Plugin.Logger.Error("native-hook-shared-body-refused", "package=" + owner + " target=" +
                            Name(target) + " sharers=" + string.Join(",", SharedNativeBodies.Sharers(body)));
                    }
                }
            }
            // Dictionary.Add throws on a repeated key, so both callers look in Entries before
            // calling Read; null verdicts are cached too.
            Entries.Add(target, rejection);
            return rejection;
        }

        public static IDisposable Observe(string owner, MethodBase target, HookPart part)
        {
            Validate(owner, target);
            if (part == null || part.Prefix == null && part.Postfix == null && part.Finalizer == null)
                throw new ArgumentException("native-hook-observation-invalid");
            var refused = Unsupported(target);
            if (refused != null) throw new NotSupportedException(refused);
            // The slot is reserved before patching and freed by the rollback below or by the
            // returned Removal.
            if (!Observers.Add((owner, target))) throw new NotSupportedException("native-hook-observation-duplicate");

            // A separate id keeps observation patches apart from ForgeCore.Hooks patches, so
            // unpatching one id leaves the other's patches.
            var writer = Writer("ForgeCore.Observe/" + owner);
            try
            {
                HookBridge.Prepare(target);
                Patch(writer, target, part);
            }
            catch
            {
                Observers.Remove((owner, target));
                try
                {
                    writer.Unpatch(target, HarmonyPatchType.All, writer.Id);
                }
                catch (Exception cleanup)
                {
                    Plugin.Logger.ErrorOnce("core-observer-could-not-be-taken-off",
                        $"Observer {owner} on {Name(target)} could not be taken off after a failed patch: {cleanup}");
                }
                throw;
            }
            return new Removal(() =>
            {
                writer.Unpatch(target, HarmonyPatchType.All, writer.Id);
                Observers.Remove((owner, target));
            });
        }

        public static IDisposable ObserveClass(string owner, Type patches)
        {
            // Item1 holds the class's fixes, each with a kind, a method and its targets.
            var fixes = ForgeCore.Patches.Class(patches ?? throw new ArgumentNullException(nameof(patches))).Item1;
            var taken = new List<IDisposable>();
            try
            {
                // Each distinct target gets one Observe carrying the fix of each kind aimed at it.
                // Example: prefix A on M1 and M2 plus postfix B on M2 give M1 (A,-,-) and M2
                // (A,B,-).
                foreach (var target in fixes.SelectMany(fix => fix.Targets).Distinct())
                {
                    // SingleOrDefault throws when two fixes of one kind aim at the same target,
                    // which triggers the rollback below.
                    HarmonyMethod Fix(PatchKinds kind) => fixes.Where(fix => fix.Kind == kind &&
                        Array.IndexOf(fix.Targets, target) >= 0).Select(fix => new HarmonyMethod(fix.Method))
                        .SingleOrDefault();
                    taken.Add(Observe(owner, target, new HookPart(Fix(PatchKinds.Prefix), Fix(PatchKinds.Postfix),
                        Fix(PatchKinds.Finalizer))));
                }
            }
            catch
            {
                foreach (var observation in taken) observation.Dispose();
                throw;
            }
            return new Removal(() => { foreach (var observation in taken) observation.Dispose(); });
        }

        public static IDisposable Wrap(string owner, MethodInfo target, HookPart part)
        {
            Validate(owner, target);
            if (part == null || part.Prefix == null && part.Postfix == null && part.Finalizer == null)
                throw new ArgumentException("managed-hook-declaration-invalid");
            if (Wrapped.TryGetValue(target, out var existing)) throw new NotSupportedException(
                "managed-hook-declaration-conflict existing=" + existing);
            var transientWriter = "ForgeCore.Observe/" + owner;
            // Each phase holds at most one patch, built by Listed with index 0 under the observer
            // id.
            var info = new PatchInfo
            {
                prefixes = Listed(part.Prefix, transientWriter),
                postfixes = Listed(part.Postfix, transientWriter),
                finalizers = Listed(part.Finalizer, transientWriter)
            };
            // ManualApply defers installation to Apply inside the try, so a failed hook is
            // disposed before Wrapped is touched.
            var hook = new ILHook(target, item => HarmonyManipulator.Manipulate(target, info, item),
                new ILHookConfig { ManualApply = true });
            try
            {
                hook.Apply();
                // Apply returning is not enough; the hook must also report valid and applied.
                if (!hook.IsValid || !hook.IsApplied)
                    throw new InvalidOperationException("managed-hook-ilwrapper-installation-unverified");
            }
            catch
            {
                hook.Dispose();
                throw;
            }
            Wrapped.Add(target, owner);
            return new Removal(() =>
            {
                hook.Dispose();
                // If the hook still reports applied, the method stays in Wrapped, and since
                // Removal keeps its action after a throw, Dispose can be tried again.
                if (hook.IsApplied) throw new InvalidOperationException("managed-hook-removal-unverified");
                Wrapped.Remove(target);
            });
        }

        internal static void CheckAll()
        {
            foreach (var reported in HookOwners.Shared(Patches))
                Plugin.Logger.Error("native-hook-method-shared", reported +
                    " (one game method belongs to one package; the others must subscribe to its owner).");
        }

        private static void Check(MethodBase target)
        {
            // Reported.Add runs only when more than one package is found, so a method is logged
            // once.
            var packages = HookOwners.Packages(Patches(target));
            if (packages.Count > 1 && Reported.Add(target))
                Plugin.Logger.Error("native-hook-method-shared", Name(target) + ": " +
                    string.Join(", ", packages) +
                    " (one game method belongs to one package; the others must subscribe to its owner).");
        }

        private static IEnumerable<(string Owner, MethodInfo Method)> Patches(MethodBase target)
        {
            var info = Harmony.GetPatchInfo(target);
            // Owner ids come from every patch kind, transpilers and IL manipulators included, so
            // patches from any Harmony instance are counted.
            return info == null ? Enumerable.Empty<(string, MethodInfo)>() : info.Prefixes.Concat(info.Postfixes)
                .Concat(info.Finalizers).Concat(info.Transpilers).Concat(info.ILManipulators)
                .Select(patch => (patch.owner, patch.PatchMethod));
        }

        private static void Patch(Harmony writer, MethodBase target, HookPart part)
        {
            // Counted before patching, so a patch that throws is counted too.
            StartupOperationTiming.CountPatch(target);
            writer.Patch(target, part.Prefix, part.Postfix, null, part.Finalizer);
        }

        private static Harmony Writer(string id)
        {
            if (!Writers.TryGetValue(id, out var writer)) Writers.Add(id, writer = new Harmony(id));
            return writer;
        }

        private static void Validate(string owner, MethodBase target)
        {
            // Owner ids must be non-blank and at most 128 characters; abstract methods and methods
            // with open generic parameters are refused.
            if (string.IsNullOrWhiteSpace(owner) || owner.Length > 128)
                throw new ArgumentException("native-hook-declaration-invalid owner");
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (target.IsAbstract || target.ContainsGenericParameters)
                throw new NotSupportedException("native-hook-target-declaration-invalid");
        }

        private static string Signature(IReadOnlyList<HookPart> parts)
        {
            // Priority and ordering shape how every patch is applied, so two packages that disagree on any of
            // them must not be accepted as equal writings of one method.
            var text = new System.Text.StringBuilder();
            // Each non-null phase appends phase:Type.Method@priority<before>after; and each part
            // ends with a bar. Example: prefix P.On, priority 400, before [x], no after gives
            // pre:P.On@400<x>; then the bar, so part order changes the signature.
            static void AppendPhase(string phase, HarmonyMethod method, System.Text.StringBuilder text)
            {
                if (method == null) return;
                text.Append(phase).Append(':').Append(method.method.DeclaringType?.FullName).Append('.')
                    .Append(method.method.Name).Append('@').Append(method.priority).Append('<')
                    .Append(string.Join(",", method.before ?? Array.Empty<string>())).Append('>')
                    .Append(string.Join(",", method.after ?? Array.Empty<string>())).Append(';');
            }
            foreach (var part in parts)
            {
                AppendPhase("pre", part.Prefix, text);
                AppendPhase("post", part.Postfix, text);
                AppendPhase("fin", part.Finalizer, text);
                text.Append('|');
            }
            return text.ToString();
        }

        /// <summary>
        /// A method without a declaring type yields a leading dot before its name.
        /// </summary>
        internal static string Name(MethodBase target) => target.DeclaringType?.FullName + "." + target.Name;

        internal static Patch[] Listed(HarmonyMethod method, string id) => method == null
            ? Array.Empty<Patch>() : new[] { new Patch(method, 0, id) };

        private sealed class Removal : IDisposable
        {
            private Action _remove;
            internal Removal(Action remove) => _remove = remove;
            /// <summary>
            /// The action is cleared only after it returns, so repeat calls do nothing after
            /// success, while a throw leaves it for another try.
            /// </summary>
            public void Dispose() { if (_remove == null) return; _remove(); _remove = null; }
        }
    }
}
