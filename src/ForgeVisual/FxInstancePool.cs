using System;
using System.Collections.Generic;
using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// Copies of models shown for a moment, such as what a hit leaves behind: taken from a shared pool rather than
/// spawned each time, placed, started, and put away again once their particles are gone or their time is up.
/// </summary>
internal sealed class FxInstancePool
{
    /// <summary>How many copies of one model are kept at least; the oldest playing one gives way beyond them.</summary>
    internal const int DefaultCopies = 16;

    /// <summary>Seconds a copy is shown at most: a model without particles is shown for this long.</summary>
    internal const float Linger = 8f;

    private static readonly List<FxInstancePool> Pools = new();

    private readonly string _name;
    private readonly Dictionary<ModelHandle, List<FxInstance>> _byModel = new();
    private readonly Dictionary<ModelHandle, int> _wanted = new();
    private GameObject _root;

    internal FxInstancePool(string name)
    {
        _name = name;
        Pools.Add(this);
    }

    /// <summary>A copy of <paramref name="model"/> to place and start: a free one, else a new one while the pool
    /// is below its size, else the one started longest ago. While the model cannot be made, a copy that shows
    /// nothing.</summary>
    internal FxInstance Take(ModelHandle model)
    {
        var list = List(model);
        FxInstance oldest = null;
        foreach (var instance in list)
        {
            if (!instance.Usable) continue;
            if (!instance.Playing) return instance;
            if (oldest == null || instance.Started < oldest.Started) oldest = instance;
        }
        list.RemoveAll(instance => !instance.Usable);
        if (oldest != null && list.Count >= Size(model)) return oldest;
        return Make(model, list) ?? FxInstance.None;
    }

    /// <summary>Makes copies of <paramref name="model"/> until the pool holds <paramref name="copies"/>, one a
    /// step, so a caller can spread the work over frames.</summary>
    internal IEnumerable<object> Prepare(ModelHandle model, int copies)
    {
        _wanted[model] = Math.Max(Size(model), copies);
        var list = List(model);
        while (list.Count < copies)
        {
            if (Make(model, list) == null) yield break;
            yield return null;
        }
    }

    /// <summary>Puts away the copies that are done and hides or shows the rest as culling asks.</summary>
    internal static void TickAll(float now)
    {
        foreach (var pool in Pools)
            foreach (var list in pool._byModel.Values)
                foreach (var instance in list)
                    instance.Tick(now);
    }

    /// <summary>Puts every copy away. The copies stay for reuse: they live under a root that outlasts the scene.</summary>
    internal static void ClearAll()
    {
        foreach (var pool in Pools)
            foreach (var list in pool._byModel.Values)
                foreach (var instance in list)
                    instance.Stop();
    }

    private List<FxInstance> List(ModelHandle model)
    {
        if (!_byModel.TryGetValue(model, out var list)) _byModel[model] = list = new();
        return list;
    }

    private int Size(ModelHandle model) => _wanted.TryGetValue(model, out var wanted) ? wanted : DefaultCopies;

    private FxInstance Make(ModelHandle model, List<FxInstance> list)
    {
        if (_root == null || _root.WasCollected)
        {
            _root = new GameObject(_name);
            UnityEngine.Object.DontDestroyOnLoad(_root);
            Assets.Keep(_root);
        }
        var made = model.Make(Vector3.zero, Quaternion.identity, _root.transform);
        if (made == null) return null;
        made.name = model.Name + " #" + list.Count;
        made.SetActive(false);
        // The copy's own size, measured once at scale 1, is what culling measures to the edge of.
        var radius = Models.NativeBounds(made.transform, null, out var bounds) ? bounds.extents.magnitude : 0.5f;
        var instance = new FxInstance(made, radius);
        list.Add(instance);
        return instance;
    }
}

/// <summary>One copy in an <see cref="FxInstancePool"/>.</summary>
internal sealed class FxInstance
{
    /// <summary>A copy of a model that cannot be made yet: placing and starting it does nothing.</summary>
    internal static readonly FxInstance None = new(null, 0f);

    private static long _sequence;

    private readonly GameObject _object;
    private readonly float _size;
    private float _radius;
    private float _ends;
    private bool _hidden;

    internal FxInstance(GameObject made, float radius)
    {
        _object = made;
        _size = radius;
    }

    internal bool Playing { get; private set; }
    internal long Started { get; private set; }
    internal bool Usable => _object != null && !_object.WasCollected;

    internal void Place(Vector3 position, Quaternion rotation, float scale)
    {
        if (!Usable) return;
        _object.transform.SetPositionAndRotation(position, rotation);
        _object.transform.localScale = Vector3.one * scale;
        _radius = _size * scale;
    }

    internal void Start()
    {
        if (!Usable) return;
        Playing = true;
        Started = ++_sequence;
        _ends = Scene.Now + FxInstancePool.Linger;
        _hidden = FxCulling.Hidden(false, _object.transform.position, _radius, 0f);
        // A copy taken over mid-play starts again from nothing.
        _object.SetActive(false);
        _object.SetActive(!_hidden);
        foreach (var system in _object.GetComponentsInChildren<ParticleSystem>(true))
        {
            system.Clear(true);
            system.Play();
        }
    }

    internal void Tick(float now)
    {
        if (!Playing || !Usable) return;
        if (now >= _ends || (!_hidden && HasParticles(out var alive) && !alive))
        {
            Stop();
            return;
        }
        var hidden = FxCulling.Hidden(_hidden, _object.transform.position, _radius, 0f);
        if (hidden == _hidden) return;
        _hidden = hidden;
        _object.SetActive(!hidden);
    }

    internal void Stop()
    {
        Playing = false;
        if (Usable) _object.SetActive(false);
    }

    /// <summary>Whether the copy has particle systems at all, and whether any of them still has particles.</summary>
    private bool HasParticles(out bool alive)
    {
        alive = false;
        var any = false;
        foreach (var system in _object.GetComponentsInChildren<ParticleSystem>(true))
        {
            any = true;
            if (system.IsAlive(true)) { alive = true; break; }
        }
        return any;
    }
}
