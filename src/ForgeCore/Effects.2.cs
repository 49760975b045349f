using System;
using System.Collections.Generic;
using Gear;
using GameData;
using GTFO.API;
using UnityEngine;

namespace ForgeCore;

/// <summary>Whether a gear's effect assets are in hand. Assets arrive over frames, so a pending
/// load is reported separately from a failure.</summary>
internal enum GearAssetStatus
{
    /// <summary>Every asset the gear uses is present.</summary>
    Ready,

    /// <summary>A load is in flight.</summary>
    Loading,

    /// <summary>The asset is not loaded: its shard loaded without it, or the load threw.</summary>
    Failed,
}

/// <summary>The asset reading for one gear.</summary>
internal readonly struct GearAssetReading
{
    public GearAssetReading(GearAssetStatus status, string detail)
    {
        Status = status;
        Detail = detail;
    }

    public GearAssetStatus Status { get; }
    public string Detail { get; }
}

/// <summary>
/// Reads whether the effect assets a weapon needs are in hand, and requests the shard that holds
/// them when they are not.
/// </summary>
internal static class GearEffectAssets
{
    /// <summary>The tracer effect of fired projectiles.</summary>
    public const string TracerPath = "Assets/AssetPrefabs/FX_Effects/FX_Tracer.prefab";

    public static GearAssetReading Prepare(GearIDRange gear)
    {
        // Fails fast on a null gear, before any data block lookup.
        ArgumentNullException.ThrowIfNull(gear);
        var flash = GameDataBlockBase<WeaponMuzzleFlashDataBlock>.GetBlock(
            gear.GetCompID(eGearComponent.MuzzleAlign));
        // A gear with no muzzle-flash block has no flash to load and is reported Ready. The detail
        // keeps the looked-up id for diagnosis.
        if (flash is null)
        {
            return new GearAssetReading(GearAssetStatus.Ready, "no-muzzle-flash-block id="
                + gear.GetCompID(eGearComponent.MuzzleAlign));
        }

        // The shard name keys the pending-load table. Both flash paths of this block share it, so
        // they share one load record.
        var shard = GameAssets.ShardName(flash.AssetBundleName, flash.AssetBundleShard);
        var loading = false;
        foreach (var path in new[] { flash.muzzleFlashFPS, flash.muzzleFlash3RD })
        {
            // An empty path needs nothing, and an asset already present needs no load. Either way
            // this path is skipped.
            if (string.IsNullOrEmpty(path) || AssetAPI.ContainsAsset(path))
            {
                continue;
            }

            var reading = Request(flash, shard, path);
            // The first failure ends the reading, so the other flash path is not examined on this
            // call.
            if (reading.Status == GearAssetStatus.Failed)
            {
                return reading;
            }
            // Any missing path that was not a failure leaves the whole gear Loading.
            loading = true;
        }

        // Both flash assets are present, so any record for this shard is dropped. A later miss
        // then starts a fresh request instead of seeing a finished load as a failure.
        if (!loading)
        {
            Loads.Remove(shard);
        }

        var detail = "muzzle-flash fps=" + flash.muzzleFlashFPS + " 3rd=" + flash.muzzleFlash3RD;
        if (loading)
        {
            return new GearAssetReading(GearAssetStatus.Loading, detail);
        }
        // The tracer is checked only once the flash assets are in. An existing tracer pool counts
        // as having the tracer even if the asset lookup does not.
        if (BulletWeapon.s_tracerPool == null && !AssetAPI.ContainsAsset(TracerPath))
        {
            return Missing(TracerPath);
        }
        return new GearAssetReading(GearAssetStatus.Ready, detail + " tracer=" + TracerPath);
    }

    /// <summary>
    /// The sentrygun's muzzle flash and the tracer together: both must already be loaded.
    /// </summary>
    public static GearAssetReading PrepareSentry()
    {
        if (!AssetAPI.ContainsAsset(SentryFlashPath))
        {
            return Missing(SentryFlashPath);
        }
        if (!AssetAPI.ContainsAsset(TracerPath))
        {
            return Missing(TracerPath);
        }
        return new GearAssetReading(GearAssetStatus.Ready,
            "sentry-flash=" + SentryFlashPath + " tracer=" + TracerPath);
    }

    private static GearAssetReading Missing(string path) =>
        new(GearAssetStatus.Failed,
            "effect-asset-not-loaded: asset=" + path
            + " startupAssetsLoaded=" + AssetShards.AssetShardManager.StartupAssetsIsLoaded);

    /// <summary>
    /// Requests the shard that holds a missing asset, or reports the load already in flight. A
    /// shard whose load finished without the asset reports a failure.
    /// </summary>
    private static GearAssetReading Request(
        WeaponMuzzleFlashDataBlock flash,
        string shard,
        string path)
    {
        // Forget a load that was left pending too long before this wield's count is believed.
        if (Loads.TryGetValue(shard, out var load) && !load.Done
            && Environment.TickCount64 - load.StartedMs > AbandonedMs)
        {
            Loads.Remove(shard);
            load = null;
        }

        if (load is not null)
        {
            // A pending record means this shard was already requested, so it is not requested
            // again.
            if (!load.Done)
            {
                return new GearAssetReading(GearAssetStatus.Loading, string.Empty);
            }

            // The load finished but the asset is still missing. The record is removed so the next
            // call may request the shard again rather than fail for good.
            Loads.Remove(shard);
            return new GearAssetReading(
                GearAssetStatus.Failed,
                "shard-loaded-without-asset: shard=" + shard + " asset=" + path);
        }

        var state = GameAssets.ReadShard(shard);
        // The shard already shows a manifest or a positive count, so its load is taken as under
        // way elsewhere. It is reported Loading without being tracked or requested here.
        if (state.HasManifest || state.HasCount && state.Count > 0)
        {
            return new GearAssetReading(GearAssetStatus.Loading, string.Empty);
        }

        var started = new ShardLoad();
        // The record is stored before the load starts, so a callback that fires during LoadShard
        // already finds it.
        Loads[shard] = started;
        // The callback marks the captured record, not the table entry. A late reply to a discarded
        // record cannot mark a newer load done.
        var onLoaded = (Action<AsyncOperation>)(_ => started.Done = true);
        try
        {
            GameAssets.LoadShard(
                flash.AssetBundleName,
                flash.AssetBundleShard,
                onLoaded);
        }
        catch (Exception exception)
        {
            // A load that threw leaves no record, so the next call tries again.
            Loads.Remove(shard);
            return new GearAssetReading(GearAssetStatus.Failed,
                "load-threw: shard=" + shard + " " + exception.GetType().Name);
        }
        return new GearAssetReading(GearAssetStatus.Loading, string.Empty);
    }

    /// <summary>A load this old with no reply is taken as abandoned rather than waited on forever.</summary>
    private const long AbandonedMs = 60_000;

    private static readonly Dictionary<string, ShardLoad> Loads = new(StringComparer.Ordinal);

    /// <summary>The sentrygun's muzzle flash.</summary>
    public const string SentryFlashPath =
        "Assets/AssetPrefabs/Effects/Weapon/MuzzleFlash/Sentrygun_MuzzleFlash_3RD.prefab";

    private sealed class ShardLoad
    {
        public bool Done;
        /// <summary>
        /// The start time is taken when the record is built, just before the load is requested.
        /// </summary>
        public readonly long StartedMs = Environment.TickCount64;
    }
}
