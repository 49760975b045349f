/*
 * Times startup operations and counts patch installs per target, all as process-wide running
 * totals. Measure returns a Measurement, and its Dispose adds the elapsed Stopwatch ticks and one
 * call to that operation's slots in Ticks and Calls, using Interlocked. CountPatch adds one to the
 * target's entry in Patched under a lock. Read copies every counter into a Snapshot, and calling
 * Since on a later snapshot with an earlier one gives the log line for what happened in between.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace ForgeCore;

/// <summary>Core startup work below host-timer resolution. Its only state is
/// the aggregate counters the host reads once; no timestamps, queue, work list,
/// allocation per measured item, or logging lives on the path.</summary>
public static class StartupOperationTiming
{
    /// <summary>
    /// Each value is cast to int and used as an index into Names, Ticks and Calls, so the order
    /// here must match the order of Names.
    /// </summary>
    public enum Operation
    {
        MethodResolution,
        PatchInstallation,
        Declaration
    }

    public readonly struct Measurement : System.IDisposable
    {
        private readonly Operation _operation;
        private readonly long _started;

        internal Measurement(Operation operation)
        {
            _operation = operation;
            _started = Stopwatch.GetTimestamp();
        }

        public void Dispose() => Finish(_operation, _started);
    }

    internal readonly struct Snapshot
    {
        private readonly long[] _ticks;
        private readonly long[] _calls;
        private readonly Dictionary<MethodBase, int> _patched;

        internal Snapshot(long[] ticks, long[] calls, Dictionary<MethodBase, int> patched)
        {
            _ticks = ticks;
            _calls = calls;
            _patched = patched;
        }

        /// <summary>The host's line names whatever ForgeCore measured, but the
        /// diff lives with the counters.</summary>
        internal string Since(Snapshot before)
        {
            var line = new StringBuilder();
            // Each operation's tick difference becomes milliseconds: a difference of 25,000 ticks
            // at a Frequency of 10,000,000 gives 2.500, printed with three decimals in invariant
            // culture.
            for (var i = 0; i < Names.Length; i++)
                line.Append(' ').Append(Names[i]).Append("Ms=")
                    .Append(((_ticks[i] - before._ticks[i]) * 1000d / Stopwatch.Frequency).ToString("F3", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(' ').Append(Names[i]).Append("Calls=")
                    .Append((_calls[i] - before._calls[i]).ToString(System.Globalization.CultureInfo.InvariantCulture));

            var calls = 0;
            var targets = 0;
            var repeated = 0;
            var most = 0;
            foreach (var (target, after) in _patched)
            {
                // A target missing from the earlier snapshot counts from 0, and a target with no
                // new patches since then is skipped entirely.
                var delta = after - (before._patched.TryGetValue(target, out var was) ? was : 0);
                if (delta == 0)
                    continue;
                calls += delta;
                targets++;
                // Repeated and most use the target's total since startup, not the difference, so a
                // target patched once before and once since counts as repeated with most 2.
                if (after > 1)
                    repeated++;
                if (after > most)
                    most = after;
            }
            line.Append(" patchCalls=").Append(calls).Append(" patchTargets=").Append(targets)
                .Append(" patchTargetsRepeated=").Append(repeated).Append(" patchTargetMostCalls=").Append(most);
            return line.ToString();
        }
    }

    /// <summary>
    /// The index order must follow the Operation enum: MethodResolution, PatchInstallation,
    /// Declaration.
    /// </summary>
    private static readonly string[] Names = ["methodResolution", "patchInstallation", "declaration"];
    private static readonly long[] Ticks = new long[Names.Length];
    private static readonly long[] Calls = new long[Names.Length];

    /// <summary>Replay volume in an install spike is target identity, not time:
    /// one increment per patch, read once.</summary>
    private static readonly Dictionary<MethodBase, int> Patched = new();

    internal static void CountPatch(MethodBase target)
    {
        lock (Patched)
            Patched[target] = Patched.TryGetValue(target, out var count) ? count + 1 : 1;
    }

    public static Measurement Measure(Operation operation) => new(operation);

    private static void Finish(Operation operation, long started)
    {
        Interlocked.Add(ref Ticks[(int)operation], Stopwatch.GetTimestamp() - started);
        Interlocked.Increment(ref Calls[(int)operation]);
    }

    internal static Snapshot Read()
    {
        // Each counter is read atomically on its own, but not all of them together, so a Finish
        // running at the same moment can show up in Ticks and not yet in Calls.
        var ticks = new long[Names.Length];
        var calls = new long[Names.Length];
        for (var i = 0; i < Names.Length; i++)
        {
            ticks[i] = Interlocked.Read(in Ticks[i]);
            calls[i] = Interlocked.Read(in Calls[i]);
        }

        lock (Patched)
            return new Snapshot(ticks, calls, new Dictionary<MethodBase, int>(Patched));
    }
}
