using System.Globalization;

namespace ForgeCore;

/// <summary>
/// The warning by which the record proves itself: the first hit says it, the
/// hundredth is counted, so it is visible that the fallback happened - not that
/// it happened that often. In order of size 1, 10, 100, 1000.
///
/// The count is the whole point. Without it the same sentence repeated a
/// thousand times reads as a thousand findings; with it the reader can tell
/// "proved once" from "the game produced a thousand".
///
/// Injected rather than static: the reporter that wrote to Log.Message assumed
/// the game was running and failed inside a plain unit test. The sink is what
/// the caller wants the rule applied to; ShouldReport is for callers that
/// already know what they will say.
/// </summary>
public sealed class OnceReporter
{
    private readonly Action<string>? _sink;
    private readonly Dictionary<string, long> _counts = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public OnceReporter(Action<string> sink) => _sink = sink ?? throw new ArgumentNullException(nameof(sink));

    /// <summary>
    /// For <see cref="ShouldReport"/> only. A reporter without a sink can count
    /// but not write, and says so rather than swallowing the warning quietly.
    /// </summary>
    public OnceReporter()
    {
    }

    /// <summary>
    /// Emits <c>message</c> at hits 1, 10, 100, ... and reports whether it did.
    /// The count is appended from the second occurrence onwards, so the first
    /// line of a dump reads like any other log line.
    /// </summary>
    public bool Report(string key, string message)
    {
        // The hit is counted before the decision, so suppressed hits still raise the count.
        var count = Tick(key);
        if (!Reports(count))
        {
            return false;
        }

        Write(count, message);
        return true;
    }

    /// <summary>
    /// The state variant, for callers that would otherwise allocate a closure
    /// on the path that usually suppresses. The message is built only on the
    /// hit that is reported.
    /// </summary>
    public bool Report<TState>(string key, TState state, Func<TState, string> message)
    {
        var count = Tick(key);
        if (!Reports(count))
        {
            return false;
        }

        // The message delegate runs only on a reported hit, so building text costs nothing on the
        // other hits.
        Write(count, message(state));
        return true;
    }

    /// <summary>
    /// Counts the hit without writing, and reports whether this hit is one to
    /// write. The caller supplies its own text, because its sink may refuse a
    /// message this core has never seen.
    /// </summary>
    public bool ShouldReport(string key) => Reports(Tick(key));

    /// <summary>
    /// Counter increment and read happen under one lock, so two threads never both see the same
    /// count and a reported hit is never doubled or skipped.
    /// </summary>
    private long Tick(string key)
    {
        lock (_gate)
        {
            _counts.TryGetValue(key, out var current);
            // Counts only grow; after long.MaxValue hits the increment would wrap in unchecked
            // code.
            _counts[key] = ++current;
            return current;
        }
    }

    private void Write(long count, string message)
    {
        // Throws only on a hit that would be written, so a sinkless Report call passes silently
        // until its first reporting hit.
        if (_sink is null)
        {
            throw new InvalidOperationException("This OnceReporter has no output target; use ShouldReport.");
        }

        // Count 10 appends " (10 times)"; the first hit is written unchanged.
        _sink(count == 1 ? message : message + " (" + count.ToString(CultureInfo.InvariantCulture) + " times)");
    }

    /// <summary>Hits recorded for <c>key</c>. Zero for a key never seen.</summary>
    public long Count(string key)
    {
        lock (_gate)
        {
            return _counts.TryGetValue(key, out var count) ? count : 0;
        }
    }

    /// <summary>Forgets every recorded key. For tests; the game's own link never resets, so everything would otherwise say a second time.</summary>
    public void Reset()
    {
        lock (_gate) _counts.Clear();
    }

    /// <summary>Reports at hit 1, 10, 100, ...</summary>
    private static bool Reports(long count)
    {
        // Guards the zero loop: 0 % 10 is 0, so dividing would never end.
        if (count <= 0)
        {
            return false;
        }

        // Strips trailing decimal zeros: 1000 becomes 1 (reported), 1200 becomes 12 (not), 20
        // becomes 2 (not).
        while (count % 10 == 0)
        {
            count /= 10;
        }

        return count == 1;
    }
}
