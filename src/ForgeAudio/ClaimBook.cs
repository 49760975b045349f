namespace ForgeAudio;

/// <summary>Claims over the game's sounds, in the order they answer: the highest priority first,
/// and among equal priorities the earliest claim. Each entry holds the native objects (pointers)
/// its claim covers.</summary>
internal sealed class ClaimBook<T> where T : class
{
    internal sealed class Entry
    {
        internal Entry(T claim, int priority, long order, HashSet<nint> collected)
        {
            Claim = claim;
            Priority = priority;
            Order = order;
            Collected = collected;
        }

        internal readonly T Claim;
        internal readonly int Priority;
        internal readonly long Order;
        internal HashSet<nint> Collected;
        internal bool Live = true;
    }

    private Entry[] _entries = [];
    private long _order;

    /// <summary>The live entries in answering order; a snapshot, so a handler may claim or release.</summary>
    internal Entry[] Entries => _entries;

    internal Entry Add(T claim, int priority, HashSet<nint> collected)
    {
        var entry = new Entry(claim, priority, _order++, collected);
        _entries = _entries.Append(entry).OrderByDescending(e => e.Priority).ThenBy(e => e.Order).ToArray();
        return entry;
    }

    internal void Remove(Entry entry)
    {
        if (!entry.Live) return;
        entry.Live = false;
        _entries = _entries.Where(e => e != entry).ToArray();
    }

    /// <summary>New objects for a claim, which keeps its place in the order.</summary>
    internal void Reset(Entry entry, HashSet<nint> collected) => entry.Collected = collected;

    internal void Clear()
    {
        foreach (var entry in _entries) entry.Live = false;
        _entries = [];
    }
}
