using System;
using System.Collections.Generic;

namespace ForgeCore;

// {_entries} is append-only: Run walks by index over the count it started with,
// so a callback added during a run first runs on the next one.
internal sealed class FrameBook(string kind)
{
    private readonly List<Entry> _entries = new();

    internal int Count => _entries.Count;

    /// <summary>
    /// A blank mod id is refused because failures are logged under it.
    /// </summary>
    internal void Add(string modId, Action callback)
    {
        if (string.IsNullOrWhiteSpace(modId))
        {
            throw new ArgumentException("Name the mod (its plugin GUID).", nameof(modId));
        }
        if (callback is null)
        {
            throw new ArgumentNullException(nameof(callback));
        }

        _entries.Add(new Entry(modId, callback));
    }

    internal void Run()
    {
        // The count is taken once here, so entries added by a callback wait until the next Run.
        int count = _entries.Count;
        for (int i = 0; i < count; i++)
        {
            Entry entry = _entries[i];
            try
            {
                entry.Callback();
            }
            catch (Exception e)
            {
                // Logged once even though a broken callback recurs every frame.
                if (entry.Reported)
                {
                    // Later failures of an entry already reported are dropped without logging; the
                    // entry stays and is still called each frame.
                    continue;
                }

                entry.Reported = true;
                Log.For(entry.ModId).ErrorOnce("core-callback-failed",
                    $"{entry.ModId} {kind} callback failed: {e}");
            }
        }
    }

    private sealed class Entry(string modId, Action callback)
    {
        internal readonly string ModId = modId;
        internal readonly Action Callback = callback;
        /// <summary>
        /// Set on the first failure and never cleared.
        /// </summary>
        internal bool Reported;
    }
}
