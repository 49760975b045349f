using System;
using System.Collections.Generic;
using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// Effect prefabs registered from packs and played at a point: each keeps a few copies that are reused oldest
/// first, lives for its seconds (or until its particles are gone), and is paused and hidden while culling says so.
/// </summary>
public static class Fx
{
    /// <summary>Every registered effect by "Pack:key", light-only slots too.</summary>
    private static readonly NameTable<FxHandle> All = new();

    /// <summary>The effects with copies made, in the order they were first played.</summary>
    private static readonly List<FxPrefab> Played = new();

    private static int _key;

    /// <summary>Holds every copy as a child, across scene loads.</summary>
    private static GameObject _root;

    /// <summary>A fresh recording key, never 0, so a recording can tell one run of a pooled effect from the next.</summary>
    internal static int NewKey()
    {
        // Wraps back to 1 rather than to 0 or below.
        if (_key == int.MaxValue) _key = 0;
        return ++_key;
    }

    /// <summary>
    /// Registers <paramref name="prefab"/> of <paramref name="bundle"/> as the effect "Pack:<paramref name="key"/>".
    /// Null, with the reason logged once, when the bundle has no such prefab or the name is taken.
    /// </summary>
    public static FxHandle Register(BundleHandle bundle, string prefab, string key, FxOptions options)
    {
        if (bundle == null) throw new ArgumentNullException(nameof(bundle));
        var name = VisualNames.Join(bundle.Pack, key);
        var log = Log.For(bundle.ModId);
        if (!bundle.TryModel(prefab, out var model))
        {
            log.ErrorOnce("visual-effect-not-registered-no-prefab", $"ForgeVisual effect {name} not registered: the bundle has no prefab {prefab}.");
            return null;
        }
        options ??= new FxOptions();
        var handle = new FxHandle(name, new FxPrefab(name, model, options), options.Light, options.LightDelay);
        var taken = All.Add(name, handle);
        if (taken != null)
        {
            log.ErrorOnce("visual-effect-not-registered", $"ForgeVisual effect {name} not registered: {taken}.");
            return null;
        }
        return handle;
    }

    /// <summary>Registers a slot that is only a light under its own name.</summary>
    internal static void RegisterLight(FxHandle handle, string modId)
    {
        var taken = All.Add(handle.Name, handle);
        if (taken != null)
            Log.For(string.IsNullOrEmpty(modId) ? "EvtaNix.ForgeCore" : modId).ErrorOnce("visual-effect-not-registered",
                $"ForgeVisual effect {handle.Name} not registered: {taken}.");
    }

    /// <summary>
    /// Plays an effect once at <paramref name="at"/>, pointed along <paramref name="direction"/> (a zero direction
    /// keeps the prefab's own turn). <paramref name="size"/> scales it against its default size; NaN plays it at its
    /// own. Its light, if it has one, flashes with it.
    /// </summary>
    public static void Play(FxHandle handle, Vector3 at, Vector3 direction, float size = float.NaN)
    {
        if (handle == null || ReferenceEquals(handle, FxHandle.Nothing)) return;
        var now = Scene.Now;
        if (Recording.Watched)
            Recording.Effect(new ShownEffect(ShownKind.Play, handle.Seen, NewKey(), at, direction, size, Color.white));
        if (handle.Light is { } light) PointLights.Flash(at, light, now, 1f, handle.LightDelay);
        var prefab = handle.Prefab;
        if (prefab == null) return;
        if (!Played.Contains(prefab)) Played.Add(prefab);
        prefab.Play(at, direction, size, now);
    }

    /// <summary>Ends the copies that are done and hides or shows the rest as culling asks.</summary>
    internal static void Tick(float now)
    {
        for (var i = 0; i < Played.Count; i++) Played[i].Tick(now);
    }

    /// <summary>Stops every copy. The copies stay for reuse: they live under a root that outlasts the scene.</summary>
    internal static void Clear()
    {
        for (var i = 0; i < Played.Count; i++) Played[i].Clear();
    }

    /// <summary>The root every copy hangs under, made again when it is gone.</summary>
    internal static Transform Root()
    {
        if (_root != null && !_root.WasCollected) return _root.transform;
        _root = new GameObject("ForgeVisual effects");
        UnityEngine.Object.DontDestroyOnLoad(_root);
        Assets.Keep(_root);
        return _root.transform;
    }
}

/// <summary>One registered effect prefab with its copies and what each copy is doing.</summary>
internal sealed class FxPrefab
{
    private readonly string _name;
    private readonly FxOptions _options;
    private readonly HoldBook _book;
    private readonly GameObject[] _copies;
    private readonly float[] _ends;
    private readonly float[] _radius;
    private readonly Vector3[] _centre;
    private readonly bool[] _hidden;
    /// <summary>No copy of a one-shot play is held, so every copy may be taken over.</summary>
    private readonly bool[] _held;

    internal FxPrefab(string name, ModelHandle model, FxOptions options)
    {
        _name = name;
        Model = model;
        _options = options;
        var copies = Math.Max(1, options.Copies);
        _book = new HoldBook(copies);
        _copies = new GameObject[copies];
        _ends = new float[copies];
        _radius = new float[copies];
        _centre = new Vector3[copies];
        _hidden = new bool[copies];
        _held = new bool[copies];
    }

    /// <summary>The model the effect is made from.</summary>
    internal ModelHandle Model { get; }

    internal void Play(Vector3 at, Vector3 direction, float size, float now)
    {
        var copy = _book.Take(_held, forHold: false);
        var instance = Copy(copy);
        if (instance == null) return;

        var o = _options;
        // A size scales the prefab against its default size; without either it plays at BaseScale.
        var scale = o.BaseScale * (float.IsFinite(size) && float.IsFinite(o.DefaultSize) && o.DefaultSize > 0f ? size / o.DefaultSize : 1f);
        var has = direction.sqrMagnitude > 1e-8f;
        var rotation = !has ? Quaternion.identity
            : o.AxisUp ? Quaternion.FromToRotation(Vector3.up, direction.normalized) : Quaternion.LookRotation(direction.normalized);
        var t = instance.transform;
        t.SetPositionAndRotation(at, rotation);
        t.localScale = Vector3.one * scale;

        // Culling measures from the body's centre to its edge; without a body, from the centre over half the drawn
        // size, or half a metre at scale 1.
        var centre = o.Centre ?? (o.Body is { } body ? body.center : Vector3.zero);
        _centre[copy] = at + rotation * (centre * scale);
        _radius[copy] = o.Body is { } box ? box.extents.magnitude * scale
            : float.IsFinite(o.DefaultSize) ? o.DefaultSize * 0.5f * scale : 0.5f * scale;
        _ends[copy] = now + (o.Seconds > 0f ? o.Seconds : o.Linger);
        _book.Start(copy, 0, now, 0f);
        _hidden[copy] = Culled(copy, false);

        // A copy taken over mid-play starts again from nothing.
        instance.SetActive(false);
        instance.SetActive(!_hidden[copy]);
        foreach (var system in instance.GetComponentsInChildren<ParticleSystem>(true))
        {
            system.Clear(true);
            system.Play();
        }
    }

    internal void Tick(float now)
    {
        for (var copy = 0; copy < _copies.Length; copy++)
        {
            if (!_book.Playing(copy)) continue;
            var instance = _copies[copy];
            if (instance == null || instance.WasCollected)
            {
                _book.Finished(copy);
                _copies[copy] = null;
                continue;
            }
            // A copy with its own seconds lives for them; one without lives until its particles are gone, at most
            // Linger. A hidden copy is paused, so only its clock ends it.
            if (now >= _ends[copy] || (_options.Seconds <= 0f && !_hidden[copy] && !Alive(instance)))
            {
                _book.Finished(copy);
                instance.SetActive(false);
                continue;
            }
            var hidden = Culled(copy, _hidden[copy]);
            if (hidden == _hidden[copy]) continue;
            _hidden[copy] = hidden;
            instance.SetActive(!hidden);
        }
    }

    internal void Clear()
    {
        for (var copy = 0; copy < _copies.Length; copy++)
        {
            if (!_book.Playing(copy)) continue;
            _book.Finished(copy);
            var instance = _copies[copy];
            if (instance != null && !instance.WasCollected) instance.SetActive(false);
        }
    }

    private bool Culled(int copy, bool wasHidden)
        // Lines span the scene rather than sit at a point, so unless the slot says otherwise they are always drawn.
        => !(_options.AlwaysDraw ?? _options.Line) && FxCulling.Hidden(wasHidden, _centre[copy], _radius[copy], _options.CullDistance);

    /// <summary>The copy's object, made on its first use and again once the engine has destroyed it.</summary>
    private GameObject Copy(int copy)
    {
        var instance = _copies[copy];
        if (instance != null && !instance.WasCollected) return instance;
        instance = Model.Make(Vector3.zero, Quaternion.identity, Fx.Root());
        if (instance == null) return null;
        instance.name = _name + " #" + copy;
        instance.SetActive(false);
        return _copies[copy] = instance;
    }

    private static bool Alive(GameObject instance)
    {
        foreach (var system in instance.GetComponentsInChildren<ParticleSystem>(true))
            if (system.IsAlive(true)) return true;
        return false;
    }
}
