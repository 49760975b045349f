// Stand-in for the game-API library's AssetAPI (GTFO.API), written from ForgeCore's callers: the loaded assets by
// path (the path's case does not matter); the start or a test registers them.
using Il2CppInterop.Runtime.InteropTypes;

namespace GTFO.API;

public static class AssetAPI
{
    private static readonly Dictionary<string, UnityEngine.Object> Assets = new(StringComparer.OrdinalIgnoreCase);

    public static void RegisterAsset(string name, UnityEngine.Object asset) => Assets[name] = asset;

    public static bool ContainsAsset(string assetName) => Assets.ContainsKey(assetName);

    /// <summary>The asset at the path as a T, or null when there is none or it is not a T.</summary>
    public static TAsset GetLoadedAsset<TAsset>(string path) where TAsset : Il2CppObjectBase =>
        Assets.TryGetValue(path, out var asset) ? asset?.TryCast<TAsset>() : null;
}
