using AssetShards;
using GTFO.API;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ForgeCore;

/// <summary>A copy of the game's shard tables, so a test can tell what was there.</summary>
public readonly partial struct GameShardState
{
    /// <summary>
    /// Holds raw native table pointers, so two reads can be compared for identity without keeping
    /// the tables.
    /// </summary>
    public GameShardState(nint manifests, nint counts, nint manifestPointer, bool hasManifest, bool hasCount, int count)
    {
        Manifests = manifests;
        Counts = counts;
        ManifestPointer = manifestPointer;
        HasManifest = hasManifest;
        HasCount = hasCount;
        Count = count;
    }

    public nint Manifests { get; }
    public nint Counts { get; }
    public nint ManifestPointer { get; }
    public bool HasManifest { get; }
    public bool HasCount { get; }
    public int Count { get; }

    /// <summary>Whether the game still holds the very same tables.</summary>
    public bool SameTables(GameShardState other) => Manifests == other.Manifests && Counts == other.Counts;

    /// <summary>Whether the game still holds that same registration in those same tables.</summary>
    public bool SameRegistration(GameShardState other) =>
        Registered && other.Registered && SameTables(other) && ManifestPointer == other.ManifestPointer;
}

/// <summary>Loaded content and the game's own share of it.</summary>
public static class GameAssets
{
    /// <summary>The loaded asset, or default for a missing, mistyped or collected one.</summary>
    public static T? Get<T>(string path) where T : UnityEngine.Object
    {
        // Checked first so a missing path yields default rather than a lookup on an absent asset.
        if (!AssetAPI.ContainsAsset(path)) return default;
        var asset = AssetAPI.GetLoadedAsset<T>(path);
        // Unity's overloaded == also treats a destroyed object as null; WasCollected covers a
        // native object that is already gone.
        return asset == null || asset.WasCollected ? default : asset;
    }

    /// <summary>The game's own shard tables. Throws while they are not initialised.</summary>
    public static GameShardState ReadShard(string shard)
    {
        // Either table is null before the shard manager initialises, so the read throws rather
        // than reporting an empty state.
        var manifests = AssetShardManager.s_loadedManifests
            ?? throw new System.InvalidOperationException("The native shard manifest table is unavailable.");
        var counts = AssetShardManager.s_loadedShardDependencyCount
            ?? throw new System.InvalidOperationException("The native shard dependency table is unavailable.");
        bool hasManifest = manifests.ContainsKey(shard);
        // A key with no manifest and an absent key both give a zero manifest pointer; HasManifest
        // tells them apart.
        var manifest = hasManifest ? manifests[shard] : null;
        bool hasCount = counts.ContainsKey(shard);
        return new GameShardState(
            manifests.Pointer,
            counts.Pointer,
            manifest is null ? nint.Zero : manifest.Pointer,
            hasManifest,
            hasCount,
            hasCount ? counts[shard] : 0);
    }

    /// <summary>The game's own name for a shard. Never loads one.</summary>
    public static string ShardName(AssetBundleName bundle, AssetBundleShard shard) =>
        AssetShardManager.GetShardName(bundle, shard);

    /// <summary>
    /// Loads a specific shard additively through the game's manager; the result
    /// is the manager's answer.
    /// </summary>
    public static bool LoadShard(string shard, System.Action<AsyncOperation?> done) =>
        AssetShardManager.LoadShardAsync(shard, (Il2CppSystem.Action<AsyncOperation>)done, LoadSceneMode.Additive);

    /// <summary>The same, asking the game for that shard through its own helper.</summary>
    public static bool LoadShard(AssetBundleName bundle, AssetBundleShard shard, System.Action<AsyncOperation?> done) =>
        AssetShardManager.LoadShardAsync(bundle, shard, (Il2CppSystem.Action<AsyncOperation>)done, LoadSceneMode.Additive);

    /// <summary>As if asked to load the shard again.</summary>
    public static void IncreaseShardDependency(string shard) => AssetShardManager.IncreaseShardDependencyCount(shard);

    /// <summary>Through the game's entry, so the count and the native unload agree.</summary>
    public static void UnloadShard(string shard, string reason) => AssetShardManager.UnloadShardAsync(shard, null, reason);
}
