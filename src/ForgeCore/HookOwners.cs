using System.Reflection;

namespace ForgeCore;

/// <summary>
/// The writer that claimed each hooked method, so two mods do not replace the same function, and so the packages that
/// patched a shared method can be named.
/// </summary>
internal static class HookOwners
{
    internal const string OwnPrefix = "ForgeCore.Hooks/";
    internal const string ObservePrefix = "ForgeCore.Observe/";

    /// <summary>
    /// One owner per method. Owned.Keys is the only set of methods that Shared reports on.
    /// </summary>
    private static readonly Dictionary<MethodBase, (string Owner, string Set)> Owned = [];

    /// <summary>
    /// Claim a method for an owner's hook set: null when the claim is new, empty when the owner already holds it with the
    /// same set, otherwise the reason the claim is refused.
    /// </summary>
    internal static string? Claim(string owner, MethodBase target, string set)
    {
        // Outcomes: null for a new claim, "" for the same owner and same set, otherwise a refusal
        // text.
        if (Owned.TryGetValue(target, out var existing))
        {
            if (existing.Owner != owner)
            {
                return "native-hook-writer-conflict existing=" + existing.Owner;
            }
            // The same owner with a different set is refused, so a changed hook declaration needs
            // Release before it can be claimed again.
            return existing.Set == set ? "" : "native-hook-declaration-changed";
        }
        Owned.Add(target, (owner, set));
        return null;
    }

    /// <summary>
    /// Checks the owner only and records nothing; the same owner is never refused here, whatever
    /// its set.
    /// </summary>
    internal static string? Refusal(string owner, MethodBase target) =>
        Owned.TryGetValue(target, out var claim) && claim.Owner != owner ? "native-hook-writer-conflict existing=" + claim.Owner : null;

    /// <summary>
    /// Retire the claim only when <paramref name="owner"/> is the one that holds it, so a mod that fails to apply
    /// cannot retire another writer's hook.
    /// </summary>
    internal static void Release(string owner, MethodBase target)
    {
        if (Owned.TryGetValue(target, out var claim) && claim.Owner == owner)
        {
            Owned.Remove(target);
        }
    }

    /// <summary>The mod owning a method, or null.</summary>
    internal static string? OwnerOf(MethodBase target) => Owned.TryGetValue(target, out var claim) ? claim.Owner : null;

    /// <summary>
    /// The Forge package a patch's callback comes from, or null for an observing patch or a callback from outside Forge.
    /// </summary>
    internal static string? Package(string patchOwner, MethodInfo callback)
    {
        // Observing patches count toward no package.
        if (patchOwner.StartsWith(ObservePrefix, StringComparison.Ordinal))
        {
            return null;
        }
        // The package is the assembly name up to its first dot: "ForgeUI.Extra" gives "ForgeUI". A
        // missing declaring type gives "" and so null.
        var assembly = callback.DeclaringType?.Assembly.GetName().Name ?? "";
        var separator = assembly.IndexOf('.');
        var name = separator < 0 ? assembly : assembly[..separator];
        return !name.StartsWith("Forge", StringComparison.Ordinal) ? null : name;
    }

    /// <summary>Which package each of a method's patches belongs to, sorted.</summary>
    internal static SortedSet<string> Packages(IEnumerable<(string Owner, MethodInfo Callback)> patches)
    {
        var set = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var (ownerId, callback) in patches)
        {
            var package = Package(ownerId, callback);
            if (package != null)
            {
                set.Add(package);
            }
        }
        return set;
    }

    /// <summary>Each claimed method that more than one package patches, with those packages, in ordinal order.</summary>
    internal static List<string> Shared(Func<MethodBase, IEnumerable<(string Owner, MethodInfo Callback)>> patches)
    {
        // Each line reads "Type.Method: A, B", and the lines are sorted as whole strings.
        List<string> shared = [.. from method in Owned.Keys let set = Packages(patches(method)) where set.Count > 1
            select method.DeclaringType?.FullName + "." + method.Name + ": " + string.Join(", ", set)];
        shared.Sort(StringComparer.Ordinal);
        return shared;
    }
}
