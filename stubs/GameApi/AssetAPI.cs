// Stand-in for the game-API library's AssetAPI (GTFO.API), written from ForgeCore's callers: the library loads the
// asset bundles it finds beside the game; none are there, so no asset is loaded.
using Il2CppInterop.Runtime.InteropTypes;

namespace GTFO.API;

public static class AssetAPI
{
    public static bool ContainsAsset(string assetName) => false;

    /// <summary>The asset at the path as a T, or null when there is none or it is not a T.</summary>
    public static TAsset GetLoadedAsset<TAsset>(string path) where TAsset : Il2CppObjectBase => null;
}
