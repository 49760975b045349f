using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ForgeCore;

// Records which owner holds each hooked method, so a second writer is refused
// rather than silently shadowing the first.
internal static class HookOwners
{
    internal const string OwnPrefix = "ForgeCore.Hooks/";
    internal const string ObservePrefix = "ForgeCore.Observe/";

    // Each hooked method with its owner and the declaration set it claimed with.
    private static readonly Dictionary<MethodBase, (string Owner, string Set)> Owned = new();

    /// <summary>
    /// Returns null for a new claim, "" when the same owner claims again with the same set, or a
    /// refusal text.
    /// </summary>
    internal static string? Claim(string owner, MethodBase target, string @set)
    {
        if (Owned.TryGetValue(target, out (string Owner, string Set) existing))
        {
            if (existing.Owner != owner)
            {
                return $"native-hook-writer-conflict existing={existing.Owner}";
            }

            // The empty string means an accepted repeat and is kept apart from null, which means a
            // new claim.
            return existing.Set == @set ? "" : "native-hook-declaration-changed";
        }

        Owned.Add(target, (owner, @set));
        return null;
    }

    // Held by the same owner is the ordinary case and is not a refusal.
    internal static string? Refusal(string owner, MethodBase target) =>
        Owned.TryGetValue(target, out (string Owner, string Set) existing) && existing.Owner != owner
            ? $"native-hook-writer-conflict existing={existing.Owner}"
            : null;

    internal static void Release(string owner, MethodBase target)
    {
        // Only the current owner can release, so another owner's release leaves the claim in
        // place.
        if (Owned.TryGetValue(target, out (string Owner, string Set) existing)
            && existing.Owner == owner)
        {
            Owned.Remove(target);
        }
    }

    internal static string? OwnerOf(MethodBase target) =>
        Owned.TryGetValue(target, out (string Owner, string Set) owner) ? owner.Owner : null;

    // The owner is a patch identifier and can be any string; the package is the first
    // dotted part of the callback's assembly name, counted only when it is a Forge one.
    internal static string? Package(string patchOwner, MethodInfo callback)
    {
        // Observer patches are left out of the package count.
        if (patchOwner.StartsWith(ObservePrefix, StringComparison.Ordinal))
        {
            return null;
        }

        string assembly = callback.DeclaringType?.Assembly.GetName().Name ?? "";
        int dot = assembly.IndexOf('.');
        string package = dot < 0 ? assembly : assembly[..dot];
        // "ForgeFoo.Bar" gives "ForgeFoo"; an assembly such as "Harmony" gives null.
        return package.StartsWith("Forge", StringComparison.Ordinal) ? package : null;
    }

    internal static SortedSet<string> Packages(IEnumerable<(string Owner, MethodInfo Callback)> patches)
    {
        var set = new SortedSet<string>(StringComparer.Ordinal);
        foreach ((string patchOwner, MethodInfo callback) in patches)
        {
            string? package = Package(patchOwner, callback);
            if (package is not null)
            {
                set.Add(package);
            }
        }

        return set;
    }

    /// <summary>
    /// Lists targets that Forge packages share; only methods claimed here are checked, and the
    /// output is sorted so it is stable.
    /// </summary>
    internal static List<string> Shared(Func<MethodBase, IEnumerable<(string Owner, MethodInfo Callback)>> patches)
    {
        var shared = new List<string>();
        foreach (MethodBase target in Owned.Keys)
        {
            SortedSet<string> packages = Packages(patches(target));
            if (packages.Count > 1)
            {
                shared.Add($"{target.DeclaringType?.FullName}.{target.Name}: {string.Join(", ", packages)}");
            }
        }

        shared.Sort(StringComparer.Ordinal);
        return shared;
    }
}
