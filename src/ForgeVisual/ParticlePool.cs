/*
 * Keeps a registry of particle pools by name, each built lazily from one prefab. Register checks a
 * pool and stores it in both the name table and a list. Channel hands out one ParticleChannel per
 * child name. Ensure instantiates the prefab into a holder that persists across scene loads and
 * binds every channel to it. ClearAll empties every channel of every registered pool.
 */
using System;
using System.Collections.Generic;
using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

public sealed class ParticlePool
{
    private static readonly NameTable<ParticlePool> All = new();
    private static readonly List<ParticlePool> Pools = new();
    private readonly GameObject _prefab;
    private readonly List<ParticleChannel> _channels = new();
    /// <summary>
    /// Set once instantiation throws; after that, Ensure returns false without trying again.
    /// </summary>
    private bool _failed;
    private GameObject _holder;

    private ParticlePool(string modId, string name, GameObject prefab)
    {
        ModId = modId;
        Name = name;
        _prefab = prefab;
    }

    public string ModId { get; }
    public string Name { get; }

    public static ParticlePool Register(string modId, string name, GameObject prefab)
    {
        // A null or empty modId logs under the library's own id.
        ModLog log = Log.For(string.IsNullOrEmpty(modId) ? "EvtaNix.ForgeCore" : modId);
        if (prefab == null) { log.ErrorOnce("visual-particle-pool-not-registered-no-prefab", $"ForgeVisual particle pool {name} not registered: no prefab."); return null; }
        // The pack check runs only when the name splits into its parts.
        if (VisualNames.TrySplit(name, out string pack, out _, out _) && VisualNames.CheckPack(pack, false) is { } reason)
        {
            log.ErrorOnce("visual-particle-pool-not-registered", $"ForgeVisual particle pool {name} not registered: {reason}.");
            return null;
        }
        ParticlePool pool = new(modId, name, prefab);
        // Add returns a reason when the name is already taken, and the new pool is then dropped.
        if (All.Add(name, pool) is { } taken) { log.ErrorOnce("visual-particle-pool-not-registered", $"ForgeVisual particle pool {name} not registered: {taken}."); return null; }
        Pools.Add(pool);
        return pool;
    }

    public static ParticlePool Register(BundleHandle bundle, string item)
    {
        if (bundle == null) throw new ArgumentNullException(nameof(bundle));
        if (!bundle.TryModel(item, out ModelHandle prefab))
        {
            Log.For(bundle.ModId).ErrorOnce("visual-particle-pool-not-registered-bundle", $"ForgeVisual particle pool {bundle.Pack}:{item} not registered: the bundle has no prefab {item}.");
            return null;
        }
        // The pool is registered under the prefab's own name, not under item.
        return Register(bundle.ModId, prefab.Name, prefab.Prefab);
    }

    /// <summary>Null, and one logged error once per name, while nothing by the name is registered.</summary>
    public static ParticlePool Get(string name)
    {
        if (All.TryGet(name, out ParticlePool pool)) return pool;
        if (Missing.First("particle pool", name)) Plugin.Logger.ErrorOnce("visual-has-no-particle-pool-particle-pool", $"ForgeVisual has no particle pool {name}: {Missing.Why(name, Bundles.Known, "particle pool")}.");
        return null;
    }

    public ParticleChannel Channel(string child, int capacity = 0)
    {
        // A repeated request returns the existing channel and ignores the capacity given now.
        foreach (ParticleChannel channel in _channels)
            if (channel.Child == child) return channel;
        Transform at = _prefab.transform.Find(child);
        if (at == null || at.GetComponent<ParticleSystem>() == null)
        {
            Log.For(ModId).ErrorOnce("visual-particle-pool-has-no-particle-system", $"ForgeVisual particle pool {Name} has no particle system {child}.");
            return null;
        }
        // A negative capacity is clamped to zero, which means no limit.
        ParticleChannel made = new(this, child, Math.Max(0, capacity));
        _channels.Add(made);
        // With no holder yet, binding waits until Ensure builds one.
        if (_holder != null && !_holder.WasCollected) made.Bind(_holder.transform);
        return made;
    }

    public bool Warm() => Ensure();

    internal bool Ensure()
    {
        // A holder that was destroyed on the native side is rebuilt on the next call.
        if (_holder != null && !_holder.WasCollected) return true;
        if (_failed) return false;
        try
        {
            GameObject holder = UnityEngine.Object.Instantiate(_prefab);
            holder.name = "ForgeVisual " + Name;
            UnityEngine.Object.DontDestroyOnLoad(holder);
            Assets.Keep(holder);
            holder.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            _holder = holder;
            foreach (ParticleChannel channel in _channels) channel.Bind(holder.transform);
            return true;
        }
        catch (Exception e)
        {
            _failed = true;
            Log.For(ModId).Error("visual-particle-pool-could-not-be-made", $"ForgeVisual particle pool {Name} could not be made; it draws nothing: {e}");
            return false;
        }
    }

    internal static void ClearAll()
    {
        foreach (ParticlePool pool in Pools)
            foreach (ParticleChannel channel in pool._channels) channel.Clear();
    }
}
