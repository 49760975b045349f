/*
 * Checks whether a gear item's muzzle-flash prefabs and the shared tracer prefab are registered
 * with AssetAPI, and starts an asynchronous shard load when a flash prefab is absent. Prepare
 * sends each missing flash path through Request, which reads and updates the static Loads table
 * keyed by shard name. Later spawns therefore find the load already in flight instead of issuing
 * another. PrepareSentry only checks presence and never requests a load.
 */
using System;
using System.Collections.Generic;
using AssetShards;
using GameData;
using GTFO.API;

namespace ForgeCore;

/// <summary>
/// Loads a gear item's embedded-bundle presentation assets ahead of spawn.
/// </summary>
internal static class GearEffectAssets
{
    public const string TracerPath = "Assets/AssetPrefabs/FX_Effects/FX_Tracer.prefab";
    public const string SentryFlashPath =
        "Assets/AssetPrefabs/Effects/Weapon/MuzzleFlash/Sentrygun_MuzzleFlash_3RD.prefab";

    /// <summary>
    /// One entry per shard whose load Request started. Prepare drops the entry once both flash
    /// prefabs are present, and Request drops it on failure or abandonment.
    /// </summary>
    private static readonly Dictionary<string, ShardLoad> Loads = new(StringComparer.Ordinal);

    private sealed class ShardLoad
    {
        // Monotonic: a system-clock step must not strand every load forever.
        internal long StartedMs = Environment.TickCount64;
        internal bool Done;
    }

    /// <summary>
    /// A load still unfinished after more than 60000 ms of tick time is discarded, and the next
    /// Request starts a fresh one. Exactly 60000 ms elapsed still counts as in flight.
    /// </summary>
    private const long AbandonedMs = 60000;

    public static GearAssetReading Prepare(global::Gear.GearIDRange gear)
    {
        ArgumentNullException.ThrowIfNull(gear);
        var flash = GameDataBlockBase<WeaponMuzzleFlashDataBlock>.GetBlock(
            gear.GetCompID(global::Gear.eGearComponent.MuzzleFlash));
        if (flash == null)
            return new GearAssetReading(GearAssetStatus.Ready,
                $"no-muzzle-flash-block id={gear.GetCompID(global::Gear.eGearComponent.MuzzleFlash)}");
        var shard = GameAssets.ShardName(flash.AssetBundleName, flash.AssetBundleShard);

        var state = GearAssetStatus.Ready;
        // When both prefabs are absent, the first Request starts the shard load. The second finds
        // that unfinished entry and returns Loading, so only one load is issued.
        foreach (var path in new[] { flash.muzzleFlashFPS, flash.muzzleFlash3RD })
        {
            if (string.IsNullOrEmpty(path) || AssetAPI.ContainsAsset(path))
                continue;
            var reading = Request(flash, shard, path);
            if (reading.Status == GearAssetStatus.Failed)
                return reading;
            state = GearAssetStatus.Loading;
        }

        if (state == GearAssetStatus.Ready)
            Loads.Remove(shard);
        var detail = $"muzzle-flash fps={flash.muzzleFlashFPS} 3rd={flash.muzzleFlash3RD}";
        if (state != GearAssetStatus.Ready)
            return new GearAssetReading(state, detail);
        // The tracer is checked only once both flash prefabs are present. An existing tracer pool
        // is accepted even when the tracer prefab itself is not registered.
        if (global::Gear.BulletWeapon.s_tracerPool == null && !AssetAPI.ContainsAsset(TracerPath))
            return Missing(TracerPath);
        return new GearAssetReading(state, detail + $" tracer={TracerPath}");
    }

    public static GearAssetReading PrepareSentry()
    {
        if (!AssetAPI.ContainsAsset(SentryFlashPath))
            return Missing(SentryFlashPath);
        if (!AssetAPI.ContainsAsset(TracerPath))
            return Missing(TracerPath);
        return new GearAssetReading(GearAssetStatus.Ready,
            $"sentry-flash={SentryFlashPath} tracer={TracerPath}");
    }

    private static GearAssetReading Missing(string path)
        => new(GearAssetStatus.Failed,
            $"effect-asset-not-loaded: asset={path} startupAssetsLoaded={AssetShardManager.StartupAssetsIsLoaded}");

    private static GearAssetReading Request(
        WeaponMuzzleFlashDataBlock flash, string shard, string path)
    {
        if (Loads.TryGetValue(shard, out var load)
            && !load.Done && Environment.TickCount64 - load.StartedMs > AbandonedMs)
        {
            Loads.Remove(shard);
            load = null;
        }

        // Request is called only for an asset that is still absent, so a finished load here means
        // the shard loaded without it.
        if (load != null)
        {
            if (!load.Done)
                return new GearAssetReading(GearAssetStatus.Loading, "");
            Loads.Remove(shard);
            return new GearAssetReading(GearAssetStatus.Failed,
                $"shard-loaded-without-asset: shard={shard} asset={path}");
        }

        var reading = GameAssets.ReadShard(shard);
        if (reading.HasManifest || (reading.HasCount && reading.Count > 0))
            return new GearAssetReading(GearAssetStatus.Loading, "");

        var started = new ShardLoad();
        Loads[shard] = started;

        // Marks the captured instance rather than the table entry. A callback that arrives after
        // its entry was abandoned and replaced leaves the new entry untouched.
        void Done(UnityEngine.AsyncOperation _) { started.Done = true; }

        try
        {
            GameAssets.LoadShard(flash.AssetBundleName, flash.AssetBundleShard, Done);
        }
        catch (Exception exception)
        {
            Loads.Remove(shard);
            return new GearAssetReading(GearAssetStatus.Failed,
                $"load-threw: shard={shard} {exception.GetType().Name}");
        }

        return new GearAssetReading(GearAssetStatus.Loading, "");
    }
}
