/*
 * Loads Unity asset bundles for mods from files or bytes, reuses a bundle already loaded for the
 * same content, and reads typed assets out of them. Load and LoadBytes consult Bundles through
 * Find, which prunes dead entries and matches by length plus path or SHA-256 content digest.
 * LoadAsync checks every dependency named in the folder's Unity manifest and, when given, the
 * combined Digest before it starts asynchronous loads through SharedBundle and BundleLoad.
 * Manifests and file digests are cached in static dictionaries for the session, and failures are
 * logged and return null.
 */
using System.Reflection;
using System.Security.Cryptography;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeCore;

public static class Assets
{
    /// <summary>
    /// Every bundle loaded here, with the identity Find compares; entries join only after a
    /// successful load.
    /// </summary>
    private static readonly List<Loaded> Bundles = new();
    /// <summary>
    /// Keyed by manifest path, each holding bundle file name to dependency names; a manifest is
    /// read once and not re-read later in the session.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string[]>> Manifests = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets FileSha256 skip rehashing a file whose length and last write time are unchanged.
    /// </summary>
    private static readonly Dictionary<string, (long Length, DateTime Modified, string Digest)> FileHashes = new(StringComparer.OrdinalIgnoreCase);

    public static AssetBundle? Load(string modId, string path)
    {
        var full = Path.GetFullPath(path);
        if (!File.Exists(full)) return Fail<AssetBundle>(modId, "core-asset-bundle-missing", $"Asset bundle {full} is missing.");
        try
        {
            var info = new FileInfo(full);
            // The entry carries the path so Find can match it without hashing; Id stays null and
            // is filled lazily only if a hash comparison is needed.
            var wanted = new Loaded { File = full, Length = info.Length };
            var loaded = Find(wanted);
            // An earlier bundle with the same content is returned instead of loading a second
            // copy.
            if (loaded is not null) return loaded;
            var bundle = AssetBundle.LoadFromFile(full);
            if (bundle == null) return Fail<AssetBundle>(modId, "core-asset-bundle-not-loaded", $"Asset bundle {full} could not be loaded (damaged, or built for another Unity version).");
            wanted.Bundle = Keep(bundle);
            Bundles.Add(wanted);
            return bundle;
        }
        catch (Exception e) { return Fail<AssetBundle>(modId, "core-asset-bundle-load-failed", $"Asset bundle {full} could not be loaded: {e}"); }
    }

    public static AssetBundle? LoadBytes(string modId, string key, byte[] bytes)
    {
        if (bytes is null || bytes.Length == 0) return Fail<AssetBundle>(modId, "core-asset-bundle-no-bytes", $"Asset bundle {key} has no bytes.");
        // Bytes have no path, so identity is length plus SHA-256 hex; with File null, Find can
        // match this only by hash.
        var wanted = new Loaded { Length = bytes.Length, Id = Hash.Sha256Hex(bytes) };
        var loaded = Find(wanted);
        if (loaded is not null) return loaded;
        try
        {
            var bundle = AssetBundle.LoadFromMemory(bytes);
            if (bundle == null) return Fail<AssetBundle>(modId, "core-asset-bundle-bytes-not-loaded", $"Asset bundle {key} could not be loaded from its bytes.");
            wanted.Bundle = Keep(bundle);
            Bundles.Add(wanted);
            return bundle;
        }
        catch (Exception e) { return Fail<AssetBundle>(modId, "core-asset-bundle-load-failed", $"Asset bundle {key} could not be loaded: {e}"); }
    }

    /// <summary>A bundle already loaded for this content wins, whichever package asked for it. The same name with different bytes keeps its separate bundle.</summary>
    private static AssetBundle? Find(Loaded wanted)
    {
        // Unity's overloaded == treats destroyed objects as null, so bundles unloaded elsewhere
        // are dropped here and never returned.
        Bundles.RemoveAll(loaded => loaded.Bundle == null || loaded.Bundle.WasCollected);
        // Length is compared first, so hashing happens only for equal sizes; a file-loaded entry
        // hashes its file on first comparison with bytes of the same length.
        foreach (var loaded in Bundles)
            if (loaded.Length == wanted.Length
                && ((wanted.File is not null && string.Equals(loaded.File, wanted.File, StringComparison.OrdinalIgnoreCase))
                    || loaded.Hash() == wanted.Hash()))
                return loaded.Bundle;
        return null;
    }

    private sealed class Loaded
    {
        internal string? File;
        internal long Length;
        internal string? Id;
        internal AssetBundle? Bundle;
        /// <summary>
        /// Byte entries set Id up front, so the file path is only read for entries created by Load.
        /// </summary>
        internal string Hash() => Id ??= FileSha256(File!);
    }

    internal static byte[] Embedded(string resource) => Embedded(typeof(Assets).Assembly, resource);

    public static byte[] Embedded(Assembly assembly, string resource)
    {
        using var stream = assembly.GetManifestResourceStream(resource);
        // A missing resource gives an empty array, which LoadBytes then rejects as having no
        // bytes.
        if (stream is null) return Array.Empty<byte>();
        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>Starts a bundle's own I/O and the I/O of every bundle it needs. Call <see cref="BundleLoad.Bundle"/> only when
    /// <see cref="BundleLoad.IsDone"/>.</summary>
    public static BundleLoad LoadAsync(string modId, string path, string? expectedDigest = null)
    {
        try
        {
            var full = Path.GetFullPath(path);
            if (!File.Exists(full)) return BundleLoad.Failed(modId, "core-asset-bundle-missing", $"Asset bundle {full} is missing.");
            // All dependency files are checked before any load begins, so a missing one leaves
            // nothing half-started.
            var dependencies = Dependencies(full);
            foreach (var dependency in dependencies)
                if (!File.Exists(dependency))
                    return BundleLoad.Failed(modId, "core-asset-bundle-dependency-missing", $"Asset bundle {full} needs {dependency}, which is missing.");
            if (expectedDigest is not null && !string.Equals(Digest(full), expectedDigest, StringComparison.OrdinalIgnoreCase))
                return BundleLoad.Failed(modId, "core-asset-bundle-changed", $"Asset bundle {full} or a bundle it needs changed after it was registered.");
            var shared = new SharedBundle[dependencies.Length];
            // Take raises each shared bundle's user count; BundleLoad.Unload releases every one of
            // them.
            for (var i = 0; i < shared.Length; i++) shared[i] = SharedBundle.Take(dependencies[i]);
            return new(modId, full, AssetBundle.LoadFromFileAsync(full), shared);
        }
        catch (Exception e) { return BundleLoad.Failed(modId, "core-asset-bundle-load-failed", $"Asset bundle {path} could not be loaded: {e}"); }
    }

    /// <summary>Every bundle <paramref name="path"/> names as one of its dependencies, in file paths.</summary>
    public static string[] Dependencies(string path)
    {
        var full = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(full) ?? "";
        // The manifest sits in the bundle's folder and is named after it: for bundles/ui the
        // manifest is bundles/bundles.manifest.
        var manifest = Path.Combine(folder, Path.GetFileName(folder) + ".manifest");
        if (!Manifests.TryGetValue(manifest, out var table)) Manifests[manifest] = table = ReadManifest(manifest);
        // A bundle absent from the manifest, or with no manifest at all, has no dependencies.
        return table.TryGetValue(Path.GetFileName(full), out var relative)
            ? relative.Select(other => Path.Combine(folder, other)).ToArray()
            : Array.Empty<string>();
    }

    /// <summary>One digest for a bundle together with the bundles it needs. Changing any of those files changes it.</summary>
    public static string Digest(string path)
    {
        var digest = FileSha256(path);
        var dependencies = Dependencies(path);
        // Without dependencies the digest is just the file's own SHA-256.
        if (dependencies.Length == 0) return digest;
        var lines = new System.Text.StringBuilder(digest);
        // Each dependency adds a line of its file name and digest after the bundle's digest, and
        // the whole text is hashed, so renaming or changing any dependency changes the result.
        foreach (var dependency in dependencies)
            lines.Append('\n').Append(Path.GetFileName(dependency)).Append(' ').Append(FileSha256(dependency));
        return Hash.Sha256Hex(lines.ToString());
    }

    private static string FileSha256(string path)
    {
        // A path names one file: same name, size and time means the content this session has already read.
        var info = new FileInfo(Path.GetFullPath(path));
        var time = info.LastWriteTimeUtc;
        // A cached digest is reused only when both length and write time match what was hashed.
        if (FileHashes.TryGetValue(info.FullName, out var seen) && seen.Length == info.Length && seen.Modified == time) return seen.Digest;
        string digest;
        using (var stream = info.OpenRead()) digest = Hash.Sha256Hex(stream);
        FileHashes[info.FullName] = (info.Length, time, digest);
        return digest;
    }

    private static Dictionary<string, string[]> ReadManifest(string file)
    {
        var table = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        // A missing manifest yields an empty table, which is cached like a real one.
        if (!File.Exists(file)) return table;
        var lines = File.ReadAllLines(file);
        // Only a Unity manifest carries this header.
        if (Array.FindIndex(lines, line => line.Trim() == "AssetBundleManifest:") < 0)
            throw new InvalidDataException(file + " is not a Unity manifest.");
        var dependencies = new List<string>();
        string? bundle = null;
        // Stores the dependencies gathered for the current bundle; called at each new Name line
        // and once after the loop.
        void Close() { if (bundle is not null) table[bundle] = dependencies.ToArray(); }
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.StartsWith("Name: ", StringComparison.Ordinal))
            {
                Close();
                // Drops the six characters of "Name: " to keep the bundle name.
                bundle = line[6..].Trim();
                dependencies = new();
            }
            else if (bundle is not null && line.StartsWith("Dependency_", StringComparison.Ordinal))
            {
                var colon = line.IndexOf(": ", StringComparison.Ordinal);
                // Keeps the text after the first ": ", so "Dependency_0: shared" adds "shared";
                // Dependency lines before any Name are ignored.
                if (colon > 0) dependencies.Add(line[(colon + 2)..].Trim());
            }
        }
        Close();
        return table;
    }

    public static T? Get<T>(string modId, AssetBundle bundle, string name) where T : UnityEngine.Object
    {
        if (bundle == null) throw new ArgumentNullException(nameof(bundle));
        try
        {
            var obj = bundle.LoadAsset(name, Il2CppType.Of<T>());
            // TryCast gives null when the loaded object is not a T, which falls through to the
            // not-in-bundle failure.
            var typed = obj == null ? null : obj.TryCast<T>();
            // Marked so the asset survives Unity's unused-asset unloading.
            if (typed != null) { Keep(typed); return typed; }
            return Fail<T>(modId, "core-asset-not-in-bundle", $"Asset {name} ({typeof(T).Name}) is not in bundle {bundle.name}.");
        }
        catch (Exception e) { return Fail<T>(modId, "core-asset-read-failed", $"Asset {name} could not be read from bundle {bundle.name}: {e}"); }
    }

    /// <summary>Keep a runtime asset after its source bundle is unloaded. Use this for textures/materials made in code.</summary>
    public static T Keep<T>(T asset) where T : UnityEngine.Object
    {
        if (asset == null) throw new ArgumentNullException(nameof(asset));
        asset.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return asset;
    }

    internal static T? Fail<T>(string modId, string code, string message) where T : class
    {
        // Every failure path logs under its code before returning null.
        Log.For(modId).ErrorOnce(code, message);
        return null;
    }
}
