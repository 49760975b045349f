// Stand-in for Unity's AssetBundle, written from ForgeCore's callers. A bundle keeps the file or bytes it was loaded
// from, and these read as a plain listing of its assets, one a line: the asset's name and its Unity type, then, for a
// prefab, the components that its children carry. It holds a blank object of that type under that name; a line that
// names no Unity type (as other bytes read) holds nothing. As in Unity, a bundle that is still loaded can't be loaded
// a second time.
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

    /// <summary>The bundle's assets by name, as its listing names them.</summary>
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
        bundle.Read(System.IO.File.ReadAllBytes(full));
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
        bundle.Read(bytes);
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

    /// <summary>A blank object for each line of the listing that names an asset and its Unity type; a prefab's
    /// further words are components, each on a child of its own.</summary>
    private void Read(byte[] listing)
    {
        foreach (var line in System.Text.Encoding.UTF8.GetString(listing).Split('\n'))
        {
            var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var type = words.Length > 1 ? UnityType(words[1]) : null;
            if (type == null)
                continue;
            var asset = (Object)Activator.CreateInstance(type);
            asset.name = Path.GetFileNameWithoutExtension(words[0]);
            foreach (var component in words.Skip(2))
            {
                var child = new GameObject(component);
                child.transform.SetParent(((GameObject)asset).transform, false);
                typeof(GameObject).GetMethod(nameof(GameObject.AddComponent)).MakeGenericMethod(UnityType(component)).Invoke(child, null);
            }
            Assets[words[0]] = asset;
        }
    }

    private static Type UnityType(string name) => typeof(AssetBundle).Assembly.GetType("UnityEngine." + name);

    private static List<AssetBundle> Live()
    {
        lock (Loaded)
        {
            Loaded.RemoveAll(b => b.WasCollected);
            return new List<AssetBundle>(Loaded);
        }
    }
}
