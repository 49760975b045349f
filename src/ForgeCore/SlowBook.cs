using System;
using System.Collections.Generic;

namespace ForgeCore;

// Several effects may ask for one speed at once, and one of them must not be able to clear
// another's ask or restore the value it wound up. Each lease holds a factor, and the slowest
// of them applies to the original figure.
//
// The original is taken again from the current figure whenever that no longer matches what
// was applied. `Add` returns the figure that wins so the caller writes once.
internal sealed class SlowBook<TKey> where TKey : notnull
{
    private sealed class Entry
    {
        internal float Original;
        internal float Applied;
        internal readonly List<(int Id, float Factor)> Leases = new();
    }

    /// <summary>
    /// A figure within 0.001 of Applied is still taken as this book's write. A larger difference
    /// means something else set it, and Sync adopts it as the new Original.
    /// </summary>
    public const float Tolerance = 0.001f;

    private readonly Dictionary<TKey, Entry> _entries = new();
    private int _nextId;

    public int Count => _entries.Count;

    public bool Has(TKey key, int id)
    {
        if (!_entries.TryGetValue(key, out var entry))
        {
            return false;
        }

        foreach (var lease in entry.Leases)
        {
            if (lease.Id == id)
            {
                return true;
            }
        }

        return false;
    }

    // Returns the figure that now wins.
    public float Add(TKey key, float current, float factor, out int id)
    {
        if (!_entries.TryGetValue(key, out var entry))
        {
            // The first lease takes the current figure as the original.
            entry = new Entry { Original = current, Applied = current };
            _entries[key] = entry;
        }
        else
        {
            Sync(entry, current);
        }

        // Ids rise across all keys and are never reused by this instance. Clear does not reset
        // them.
        id = ++_nextId;
        // The clamp to [0, 1] means a lease can only slow the figure, never raise it.
        entry.Leases.Add((id, Math.Clamp(factor, 0f, 1f)));

        // The slowest factor wins; factors do not multiply. Factors 0.5 and 0.8 on 6 give 3, not
        // 2.4.
        return entry.Applied = entry.Original * Slowest(entry);
    }

    public bool Refresh(TKey key, int id, float current, out float speed)
    {
        speed = current;
        if (!Has(key, id))
        {
            return false;
        }

        var entry = _entries[key];
        Sync(entry, current);
        speed = entry.Applied = entry.Original * Slowest(entry);
        return true;
    }

    // Returns whether the caller should write the returned speed.
    public bool Remove(TKey key, int id, float current, out float speed)
    {
        speed = current;
        if (!Has(key, id))
        {
            return false;
        }

        var entry = _entries[key];
        Sync(entry, current);
        // Sync runs before the lease goes, so an outside write survives as the new original.
        entry.Leases.RemoveAll(l => l.Id == id);

        if (entry.Leases.Count > 0)
        {
            speed = entry.Applied = entry.Original * Slowest(entry);
            return true;
        }

        _entries.Remove(key);
        speed = entry.Original;
        // The caller writes back only if the figure is still the one applied here and restoring
        // actually changes it.
        return Math.Abs(current - entry.Applied) <= Tolerance
            && Math.Abs(current - entry.Original) > Tolerance;
    }

    // The key goes unconditionally, with all of its leases.
    public bool RemoveAll(TKey key, float current, out float speed)
    {
        speed = current;
        if (!_entries.Remove(key, out var entry))
        {
            return false;
        }

        speed = entry.Original;
        return Math.Abs(current - entry.Applied) <= Tolerance
            && Math.Abs(current - entry.Original) > Tolerance;
    }

    public void Clear() => _entries.Clear();

    private static void Sync(Entry entry, float current)
    {
        if (Math.Abs(current - entry.Applied) > Tolerance)
        {
            entry.Original = current;
        }
    }

    private static float Slowest(Entry entry)
    {
        // Starting at 1 means an entry with no leases applies its original unchanged.
        var speed = 1f;
        foreach (var lease in entry.Leases)
        {
            speed = Math.Min(speed, lease.Factor);
        }

        return speed;
    }
}
