namespace ForgeCore;

/// <summary>
/// Reports a recurring condition per key per process on the 1st, 10th, 100th, 1000th... occurrence so a hot loop can not flood the log. The key sets stay with their owners.
/// </summary>
public sealed class OnceReporter
{
    private readonly Action<string>? _sink;
    private readonly Dictionary<string, long> _counts = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public OnceReporter(Action<string> sink) => _sink = sink ?? throw new ArgumentNullException(nameof(sink));

    /// <summary>
    /// A reporter without a sink is for ShouldReport and Count only. Report throws from Write after
    /// the count has already advanced.
    /// </summary>
    public OnceReporter()
    {
    }

    /// <summary>Writes <paramref name="message"/> on the 1st, 10th, 100th... occurrence of <paramref name="key"/> since the last reset, with the running count appended after the first write. Returns whether it wrote. Throws <see cref="InvalidOperationException"/> when this reporter was constructed without a sink.</summary>
    public bool Report(string key, string message)
    {
        var count = Tick(key);
        if (!Reports(count)) return false;
        Write(count, message);
        return true;
    }

    /// <summary>Same throttle, but the message is built only when the count reports, so callers that format with strings keep their zero-allocation hot path.</summary>
    public bool Report<TState>(string key, TState state, Func<TState, string> message)
    {
        var count = Tick(key);
        if (!Reports(count)) return false;
        Write(count, message(state));
        return true;
    }

    /// <summary>Counts toward <paramref name="key"/> without writing, for callers that need a second side effect on the same 1st/10th/100th gate.</summary>
    public bool ShouldReport(string key)
    {
        var count = Tick(key);
        return Reports(count);
    }

    private long Tick(string key)
    {
        lock (_gate)
        {
            _counts.TryGetValue(key, out var count);
            // Counts per key only grow until Reset, and every call counts, whether or not it
            // writes.
            _counts[key] = ++count;
            return count;
        }
    }

    private void Write(long count, string message)
    {
        if (_sink == null) throw new InvalidOperationException("This OnceReporter has no output target; use ShouldReport.");
        // The first write is bare. Later writes read like "msg (100 times)", with an
        // invariant-culture number.
        var occurrences = count == 1 ? (string?)null : count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _sink(occurrences == null ? message : message + " (" + occurrences + " times)");
    }

    public long Count(string key)
    {
        lock (_gate)
            return _counts.TryGetValue(key, out var count) ? count : 0;
    }

    /// <summary>Drops all counts.</summary>
    public void Reset()
    {
        lock (_gate)
            _counts.Clear();
    }

    /// <summary>
    /// Strips trailing zeros and reports when 1 remains. 1000 gives 1 and reports; 300 gives 3 and
    /// does not. Zero and negatives never report.
    /// </summary>
    private static bool Reports(long count)
    {
        if (count <= 0) return false;
        while (count % 10 == 0)
            count /= 10;
        return count == 1;
    }
}
