namespace ForgeCore;

/// <summary>
/// Per-frame callbacks a mod registered with <c>Forge.OnEachFrame</c> and <c>Forge.OnLateFrame</c>.
/// </summary>
internal sealed class FrameBook(string kind)
{
    private readonly string _kind = kind;
    private readonly List<Entry> _entries = [];

    /// <summary>How many callbacks are registered.</summary>
    internal int Count => _entries.Count;

    internal void Add(string modId, Action callback)
    {
        // The id names the mod in the failure log.
        if (string.IsNullOrWhiteSpace(modId))
        {
            throw new ArgumentException("Name the mod (its plugin GUID).", nameof(modId));
        }
        if (callback == null)
        {
            throw new ArgumentNullException(nameof(callback));
        }
        _entries.Add(new Entry(modId, callback));
    }

    /// <summary>Run every registered callback once; an exception in one is logged once, not per frame.</summary>
    internal void Run()
    {
        // The count is taken once, so a callback added during a run first runs on the next one.
        for (int count = _entries.Count, i = 0; i < count; i++)
        {
            var entry = _entries[i];
            try
            {
                entry.Callback();
            }
            catch (Exception ex)
            {
                // A failing callback is still called every frame; only its first failure is
                // logged.
                if (entry.Reported)
                {
                    continue;
                }
                entry.Reported = true;
                Log.For(entry.ModId).ErrorOnce("core-callback-failed", entry.ModId + " " + _kind + " callback failed: " + ex);
            }
        }
    }

    private sealed class Entry(string modId, Action callback)
    {
        internal readonly string ModId = modId;
        internal readonly Action Callback = callback;
        internal bool Reported;
    }
}
