/*
 * Reuses positioned game sound players so nearby posts share one emitter instead of each making
 * its own. Play reuses the closest player within ReuseRadius and moves it to the new position;
 * otherwise it adds one, first evicting the least recently used once 32 exist. A lazily made
 * global player serves unpositioned posts, and Clear recycles everything.
 */
using System.Runtime.CompilerServices;
using BepInEx.Unity.IL2CPP.Utils;
using ForgeCore;
using UnityEngine;

namespace ForgeAudio;

/// <summary>A small pool of positioned game sound players, reused by nearness; when it is full
/// the least recently used one is recycled.</summary>
sealed class PointSoundPool
{
    internal const int Capacity = 32;
    internal const float ReuseRadius = 1.0f;
    sealed class Entry { internal CellSoundPlayer Player; internal Vector3 Position; internal long Used; }
    readonly List<Entry> _entries = new();

    internal int Count => _entries.Count;
    CellSoundPlayer _global;
    long _clock;

    internal uint Play(uint sound, Vector3 position)
    {
        var entry = Nearest(position);
        if (entry != null) entry.Position = position;
        else
        {
            if (_entries.Count >= Capacity)
            {
                // Linear scan for the smallest Used stamp, which is the least recently played
                // entry because every Play stamps it from a rising clock.
                Entry oldest = _entries[0];
                foreach (var e in _entries) if (e.Used < oldest.Used) oldest = e;
                _entries.Remove(oldest);
                oldest.Player.Recycle();
            }
            entry = new Entry { Player = new CellSoundPlayer(position), Position = position };
            _entries.Add(entry);
        }
        entry.Used = ++_clock;
        return entry.Player.Post(sound, position);
    }

    internal uint PlayGlobal(uint sound) => (_global ??= new CellSoundPlayer(default(Vector3))).Post(sound, true);

    /// <summary>
    /// Posts the given id on every pooled player at its stored position and on the global one if
    /// made, returning how many players it posted to.
    /// </summary>
    internal int Stop(uint sound)
    {
        foreach (var entry in _entries) entry.Player.Post(sound, entry.Position);
        if (_global != null) _global.Post(sound, true);
        return _entries.Count + (_global != null ? 1 : 0);
    }

    /// <summary>Teardown recycles every native emitter while the runtime is still alive; failures
    /// are collected and thrown together once the pool is empty.</summary>
    internal void Clear()
    {
        List<Exception> failures = null;
        foreach (var entry in _entries)
        {
            try { entry.Player.Recycle(); }
            catch (Exception e) { (failures ??= new()).Add(e); }
        }
        // The list is emptied even when some recycles threw, so a failed teardown leaves no stale
        // entries.
        _entries.Clear();
        if (_global != null)
        {
            try { _global.Recycle(); }
            catch (Exception e) { (failures ??= new()).Add(e); }
            _global = null;
        }
        if (failures != null) throw new AggregateException("point-sound-cleanup-failed", failures);
    }

    Entry Nearest(Vector3 position)
    {
        Entry found = null;
        // The limit is compared against squared distance, which matches the radius only because 1
        // squared is 1. With entries 0.5 and 0.8 away (0.25 and 0.64 squared), the 0.5 one wins,
        // since best shrinks to each closer match.
        float best = ReuseRadius;
        foreach (var entry in _entries)
        {
            float d = (entry.Position - position).sqrMagnitude;
            if (d <= best) { found = entry; best = d; }
        }
        return found;
    }
}
