// Stand-in for the game's AssetShards.AssetShardManager, written from ForgeCore's callers: two tables by shard
// name (the loaded manifests and the dependency counts). Loading a shard lists it at once, counts one more
// dependent and calls back; unloading counts one less and drops the shard at zero. What each shard holds is the
// game's data, in ShardAssets.
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AssetShards;

public class AssetShardManager : Il2CppSystem.Object
{
    public AssetShardManager(nint pointer) : base(pointer)
    {
    }

    public AssetShardManager()
    {
    }

    public static bool StartupAssetsIsLoaded;

    /// <summary>The assets each shard holds, by shard name: asset path to asset (the game's data).</summary>
    public static readonly Dictionary<string, Dictionary<string, UnityEngine.Object>> ShardAssets = new();

    public static Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Object> s_loadedManifests = new();

    public static Il2CppSystem.Collections.Generic.Dictionary<string, int> s_loadedShardDependencyCount = new();

    public static string GetShardName(AssetBundleName bundleName, AssetBundleShard shard) => bundleName + "_" + shard;

    public static bool LoadShardAsync(string shardName, Il2CppSystem.Action<AsyncOperation> onLoaded, LoadSceneMode mode)
    {
        if (!s_loadedManifests.ContainsKey(shardName))
            s_loadedManifests[shardName] = new Il2CppSystem.Object();
        IncreaseShardDependencyCount(shardName);
        onLoaded?.Invoke(new AsyncOperation { isDone = true });
        return true;
    }

    public static bool LoadShardAsync(AssetBundleName bundleName, AssetBundleShard shard,
        Il2CppSystem.Action<AsyncOperation> onLoaded, LoadSceneMode mode) =>
        LoadShardAsync(GetShardName(bundleName, shard), onLoaded, mode);

    public static void IncreaseShardDependencyCount(string shardName) =>
        s_loadedShardDependencyCount[shardName] =
            (s_loadedShardDependencyCount.ContainsKey(shardName) ? s_loadedShardDependencyCount[shardName] : 0) + 1;

    public static void UnloadShardAsync(string shardName, Il2CppSystem.Action<AsyncOperation> onUnloaded, string reason)
    {
        var count = s_loadedShardDependencyCount.ContainsKey(shardName) ? s_loadedShardDependencyCount[shardName] - 1 : 0;
        if (count > 0)
            s_loadedShardDependencyCount[shardName] = count;
        else
        {
            s_loadedShardDependencyCount.Remove(shardName);
            s_loadedManifests.Remove(shardName);
        }
        onUnloaded?.Invoke(new AsyncOperation { isDone = true });
    }
}
