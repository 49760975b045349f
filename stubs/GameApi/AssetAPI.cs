// Stand-in for the game-API library's AssetAPI (GTFO.API), written from ForgeCore's callers: it answers from the assets
// that the game's loaded shards hold (no bundle is registered with it here: none lies beside the game).
using AssetShards;
using Il2CppInterop.Runtime.InteropTypes;

namespace GTFO.API;

public static class AssetAPI
{
    public static bool ContainsAsset(string assetName) => Find(assetName) != null;

    /// <summary>The asset at the path as a T, or null when there is none or it is not a T.</summary>
    public static TAsset GetLoadedAsset<TAsset>(string path) where TAsset : Il2CppObjectBase => Find(path) as TAsset;

    private static UnityEngine.Object Find(string path)
    {
        foreach (var (shard, assets) in AssetShardManager.ShardAssets)
            if (AssetShardManager.s_loadedManifests.ContainsKey(shard) && assets.TryGetValue(path, out var asset))
                return asset;
        return null;
    }
}
