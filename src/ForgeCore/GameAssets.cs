using System;
using AssetShards;
using GTFO.API;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ForgeCore;

/// <summary>One reading of the game's two shard tables for one shard.</summary>
public readonly partial struct GameShardState
{
    public GameShardState(
        IntPtr manifests,
        IntPtr counts,
        IntPtr manifestPointer,
        bool hasManifest,
        bool hasCount,
        int count)
    {
        Manifests = manifests;
        Counts = counts;
        ManifestPointer = manifestPointer;
        HasManifest = hasManifest;
        HasCount = hasCount;
        Count = count;
    }

    /// <summary>The table of what the game has loaded, by shard.</summary>
    public IntPtr Manifests { get; }

    /// <summary>The table of how far each shard is depended on, by shard.</summary>
    public IntPtr Counts { get; }

    /// <summary>What that shard's manifest slot points at, nothing once nothing has loaded it.</summary>
    public IntPtr ManifestPointer { get; }

    /// <summary>
    /// This tells a shard listed with a null manifest apart from an unlisted one. ManifestPointer
    /// is zero in both cases.
    /// </summary>
    public bool HasManifest { get; }
    /// <summary>
    /// This tells an unlisted shard apart from one listed with a count of 0. Count is 0 in both
    /// cases.
    /// </summary>
    public bool HasCount { get; }

    /// <summary>How far the shard is depended on, nothing while nothing is depending on it.</summary>
    public int Count { get; }

    /// <summary>Whether the shard is listed with a live manifest.</summary>
    public bool Registered => HasManifest && ManifestPointer != IntPtr.Zero;

    /// <summary>Whether two readings were taken of the same two tables.</summary>
    public bool SameTables(GameShardState other) => Manifests == other.Manifests && Counts == other.Counts;

    /// <summary>Whether two readings show the same registration behind one shard.</summary>
    public bool SameRegistration(GameShardState other) =>
        Registered && other.Registered && SameTables(other) && ManifestPointer == other.ManifestPointer;
}

public static class GameAssets
{
    /// <summary>A loaded asset by its path, or nothing when it is missing or collected.</summary>
    public static T Get<T>(string path) where T : UnityEngine.Object
    {
        // A path AssetAPI does not list returns default without asking for the asset.
        if (!AssetAPI.ContainsAsset(path)) return default(T);
        var asset = AssetAPI.GetLoadedAsset<T>(path);
        // A managed wrapper whose native object is gone is returned as default, like a missing
        // asset.
        return asset == null || asset.WasCollected ? default(T) : asset;
    }

    /// <summary>What the game itself has in its two shard tables right now, in one reading of
    /// the loaded state. Nothing here writes them.</summary>
    public static GameShardState ReadShard(string shard)
    {
        // A missing table throws, rather than giving a reading that would look like an
        // unregistered shard.
        var manifests = AssetShardManager.s_loadedManifests
            ?? throw new InvalidOperationException("The native shard manifest table is unavailable.");
        var counts = AssetShardManager.s_loadedShardDependencyCount
            ?? throw new InvalidOperationException("The native shard dependency table is unavailable.");
        var hasManifest = manifests.ContainsKey(shard);
        var manifest = hasManifest ? manifests[shard] : null;
        var hasCount = counts.ContainsKey(shard);
        // Pointers are stored instead of the objects, so two readings can be compared by identity.
        return new GameShardState(
            manifests.Pointer,
            counts.Pointer,
            manifest is not null ? manifest.Pointer : IntPtr.Zero,
            hasManifest,
            hasCount,
            hasCount ? counts[shard] : 0);
    }

    /// <summary>The game's name for the shard of a bundle.</summary>
    public static string ShardName(AssetBundleName bundle, AssetBundleShard shard) =>
        AssetShardManager.GetShardName(bundle, shard);

    /// <summary>
    /// Additive mode adds the shard's scene to those already open instead of replacing them.
    /// </summary>
    public static bool LoadShard(string shard, Action<AsyncOperation> done) => AssetShardManager.LoadShardAsync(
            shard, (Il2CppSystem.Action<AsyncOperation>)done, LoadSceneMode.Additive);

    public static bool LoadShard(AssetBundleName bundle, AssetBundleShard shard, Action<AsyncOperation> done) => AssetShardManager.LoadShardAsync(
            bundle, shard, (Il2CppSystem.Action<AsyncOperation>)done, LoadSceneMode.Additive);

    /// <summary>Raises the game's dependency count for a shard.</summary>
    public static void IncreaseShardDependency(string shard) => AssetShardManager.IncreaseShardDependencyCount(shard);

    /// <summary>Unloads a shard through the game, giving the reason.</summary>
    public static void UnloadShard(string shard, string reason) => AssetShardManager.UnloadShardAsync(shard, null, reason);
}
