// Stand-in for Unity's AssetBundle, written from ForgeCore's callers. A bundle keeps the file or bytes it was loaded
// from; a bundle file may hold any bytes (it is art), and its assets are whatever a test registered for that file
// in Files (or for those bytes in Memory), or none. As in Unity, a bundle that is still loaded can't be loaded a second time.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class AssetBundle : Object
{
    private static readonly List<AssetBundle> Loaded = new();

    public AssetBundle(nint pointer) : base(pointer)
    {
    }

    public AssetBundle() : base(0)
    {
    }

    /// <summary>A test's contents of bundle files, by full path: asset name to object.</summary>
    public static readonly Dictionary<string, Dictionary<string, Object>> Files = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A test's contents of bundles loaded from bytes, by the SHA-256 of the bytes in hex: asset
    /// name to object.</summary>
    public static readonly Dictionary<string, Dictionary<string, Object>> Memory = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The bundle's assets by name (a copy of its file's entry in Files when it was loaded).</summary>
    public readonly Dictionary<string, Object> Assets = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The full path it was loaded from, or null.</summary>
    public string File { get; private set; }

    /// <summary>The bytes it was loaded from, or null.</summary>
    public byte[] Bytes { get; private set; }

    /// <summary>The bundle of the file, or null when the file is missing or already loaded.</summary>
    public static AssetBundle LoadFromFile(string path)
    {
        var full = Path.GetFullPath(path);
        if (!System.IO.File.Exists(full) || Live().Any(b => string.Equals(b.File, full, StringComparison.OrdinalIgnoreCase)))
            return null;
        var bundle = new AssetBundle { name = Path.GetFileName(full), File = full };
        if (Files.TryGetValue(full, out var contents))
            foreach (var (name, asset) in contents)
                bundle.Assets[name] = asset;
        lock (Loaded)
            Loaded.Add(bundle);
        return bundle;
    }

    /// <summary>The bundle of the bytes, or null when the same bytes are already loaded.</summary>
    public static AssetBundle LoadFromMemory(Il2CppStructArray<byte> binary)
    {
        byte[] bytes = binary;
        if (Live().Any(b => b.Bytes != null && b.Bytes.AsSpan().SequenceEqual(bytes)))
            return null;
        var bundle = new AssetBundle { name = "memory", Bytes = bytes };
        if (Memory.TryGetValue(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), out var contents))
            foreach (var (name, asset) in contents)
                bundle.Assets[name] = asset;
        lock (Loaded)
            Loaded.Add(bundle);
        return bundle;
    }

    /// <summary>Loads at once; the request is done when it is returned.</summary>
    public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new() { assetBundle = LoadFromFile(path), isDone = true };

    public bool Contains(string name) => Assets.ContainsKey(name);

    /// <summary>The asset of that name and type, or null.</summary>
    public Object LoadAsset(string name, Il2CppSystem.Type type) =>
        Assets.TryGetValue(name, out var asset) && type.ManagedType.IsInstanceOfType(asset) ? asset : null;

    /// <summary>Loads at once; the request is done when it is returned.</summary>
    public AssetBundleRequest LoadAssetAsync(string name, Il2CppSystem.Type type) => new() { asset = LoadAsset(name, type), isDone = true };

    public string[] GetAllAssetNames() => Assets.Keys.ToArray();

    /// <summary>Unloads the bundle, and its loaded assets too when asked.</summary>
    public void Unload(bool unloadAllLoadedObjects)
    {
        if (unloadAllLoadedObjects)
            foreach (var asset in Assets.Values)
                DestroyImmediate(asset);
        lock (Loaded)
            Loaded.Remove(this);
        DestroyImmediate(this);
    }

    private static List<AssetBundle> Live()
    {
        lock (Loaded)
        {
            Loaded.RemoveAll(b => b.WasCollected);
            return new List<AssetBundle>(Loaded);
        }
    }
}
