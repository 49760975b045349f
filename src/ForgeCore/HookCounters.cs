/*
 * Times code sections and counts their allocations on one owner thread, keeping per section a call
 * count plus total and largest ticks and bytes, in inclusive and exclusive form. Setting Enabled
 * to true records the calling thread. Measure then returns a HookScope that snapshots the
 * timestamp, the thread's allocated bytes and the thread's running exclusive totals. Disposing the
 * scope passes the differences to Record, which subtracts what nested scopes finished meanwhile.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ForgeCore;

/// <summary>
/// Per-section hook timing and allocation counters, measured only on the thread that enabled them. Exclusive figures leave out the time and bytes of nested measured sections.
/// </summary>
public static class HookCounters
{
    private static volatile bool _enabled;
    private static int _ownerThread;
    /// <summary>
    /// Running sum of exclusive ticks from finished scopes on this thread; since each scope adds
    /// its own exclusive part, the sum grows by that scope's full inclusive time once it ends.
    /// </summary>
    [ThreadStatic] private static long _completedTicks;
    [ThreadStatic] private static long _completedBytes;

    /// <summary>
    /// The arrays are indexed by the section's integer value, so every section needs a value below
    /// Count.
    /// </summary>
    private static readonly int Count = Enum.GetValues(typeof(HookSection)).Length;
    private static readonly long[] Calls = new long[Count];
    private static readonly long[] Ticks = new long[Count];
    private static readonly long[] Bytes = new long[Count];
    private static readonly long[] MaxTicks = new long[Count];
    private static readonly long[] MaxBytes = new long[Count];
    private static readonly long[] SelfTicks = new long[Count];
    private static readonly long[] SelfBytes = new long[Count];
    private static readonly long[] MaxSelfTicks = new long[Count];
    private static readonly long[] MaxSelfBytes = new long[Count];

    public static bool Enabled
    {
        get => _enabled;
        set
        {
            // The owner is written before the volatile flag, so a thread that reads Enabled as
            // true compares against the new owner.
            if (value)
                _ownerThread = Environment.CurrentManagedThreadId;
            _enabled = value;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static HookScope Measure(HookSection section)
    {
        // When disabled or on another thread, the default scope has active false, so its Dispose
        // records nothing.
        if (!Enabled || Environment.CurrentManagedThreadId != _ownerThread)
            return default;
        return new HookScope(section, Stopwatch.GetTimestamp(), GC.GetAllocatedBytesForCurrentThread(), _completedTicks, _completedBytes);
    }

    internal static void Record(HookSection section, long ticks, long bytes, long completedTicks, long completedBytes)
    {
        if (!_enabled) return;
        var index = (int)section;
        // Worked: an outer scope lasts 100 ticks while an unnested inner scope takes 30. The inner
        // adds 30 to _completedTicks, so the outer's self time is 100 - 30 = 70, and adding 70
        // raises the running sum by 100 for any enclosing scope. The result is clamped at zero.
        var selfTicks = Math.Max(0L, ticks - (_completedTicks - completedTicks));
        var selfBytes = Math.Max(0L, bytes - (_completedBytes - completedBytes));
        _completedTicks += selfTicks;
        _completedBytes += selfBytes;
        SelfTicks[index] += selfTicks;
        SelfBytes[index] += selfBytes;
        if (selfTicks > MaxSelfTicks[index])
            MaxSelfTicks[index] = selfTicks;
        if (selfBytes > MaxSelfBytes[index])
            MaxSelfBytes[index] = selfBytes;
        Calls[index]++;
        Ticks[index] += ticks;
        if (ticks > MaxTicks[index])
            MaxTicks[index] = ticks;
        // Calls and ticks count for every call, but a zero or negative byte delta leaves the byte
        // totals untouched.
        if (bytes <= 0) return;
        Bytes[index] += bytes;
        if (bytes > MaxBytes[index])
            MaxBytes[index] = bytes;
    }

    /// <summary>Totals including nested measured sections.</summary>
    public static HookSample Read(HookSection section)
    {
        var index = (int)section;
        return new HookSample(section, Calls[index], Ticks[index], MaxTicks[index], Bytes[index], MaxBytes[index]);
    }

    /// <summary>Totals without nested measured sections.</summary>
    public static HookSample ReadExclusive(HookSection section)
    {
        var index = (int)section;
        return new HookSample(section, Calls[index], SelfTicks[index], MaxSelfTicks[index], SelfBytes[index], MaxSelfBytes[index]);
    }

    /// <summary>
    /// Thread-static running totals are not cleared, because scopes only use their differences.
    /// </summary>
    public static void Reset()
    {
        Array.Clear(Calls);
        Array.Clear(Ticks);
        Array.Clear(Bytes);
        Array.Clear(MaxTicks);
        Array.Clear(MaxBytes);
        Array.Clear(SelfTicks);
        Array.Clear(SelfBytes);
        Array.Clear(MaxSelfTicks);
        Array.Clear(MaxSelfBytes);
    }
}

public readonly record struct HookSample(HookSection Section, long Calls, long Ticks, long MaxTicks, long Bytes, long MaxBytes);

public readonly struct HookScope : IDisposable
{
    private readonly HookSection section;
    private readonly long started;
    private readonly long allocated;
    private readonly long completedTicks;
    private readonly long completedBytes;
    private readonly bool active;

    internal HookScope(HookSection section, long started, long allocated, long completedTicks, long completedBytes)
    {
        this.section = section;
        this.started = started;
        this.allocated = allocated;
        this.completedTicks = completedTicks;
        this.completedBytes = completedBytes;
        active = true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Dispose()
    {
        // Rechecking Enabled drops scopes still open when counting was turned off.
        if (!active || !HookCounters.Enabled) return;
        HookCounters.Record(section, Stopwatch.GetTimestamp() - started, GC.GetAllocatedBytesForCurrentThread() - allocated, completedTicks, completedBytes);
    }
}
