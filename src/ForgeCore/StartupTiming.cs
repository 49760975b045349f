/*
 * Produces one timing line for a named scope. Construction starts the clock and takes the
 * operation counts; each Mark closes the running phase and names the next; Complete sets the
 * result; Dispose closes the last phase and sends the line to the report sink. A scope disposed
 * without Complete reports "failed".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace ForgeCore;

// One timing line for a plugin load or another named scope: when it started and ended, the
// total, the time spent in each marked phase, and the operation counts taken since it began.
public sealed class StartupTiming : IDisposable
{
    private readonly Action<string> _report;
    private readonly string _plugin;
    private readonly string _scope;
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<string> _phases = new();
    private readonly StartupOperationTiming.Snapshot _operations = StartupOperationTiming.Read();
    /// <summary>
    /// The first phase is named "host" until the first Mark. Marks at 5 ms and then 12 ms give
    /// hostMs=5.000 and then 7.000 for the phase named by the first Mark.
    /// </summary>
    private string _phase = "host";
    private double _previous;
    private string _result = "failed";
    private bool _disposed;

    public StartupTiming(string plugin, Action<string> report, string scope = "load")
    {
        _plugin = plugin;
        _report = report ?? throw new ArgumentNullException(nameof(report));
        _scope = scope;
    }

    public void Mark(string phase)
    {
        var now = _clock.Elapsed.TotalMilliseconds;
        _phases.Add(_phase + "Ms=" + (now - _previous).ToString("F3", CultureInfo.InvariantCulture));
        _previous = now;
        _phase = phase;
    }

    public void Complete(string result = "loaded") => _result = result;

    public void Dispose()
    {
        // A second Dispose reports nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Closing the last phase leaves _previous at the total, which elapsedMs reports.
        Mark("end");
        _clock.Stop();
        var operations = StartupOperationTiming.Read().Since(_operations);
        var line = "startup.timing plugin=" + _plugin
            + " result=" + _result
            + " scope=" + _scope
            + " startedUtc=" + _startedUtc.ToString("O", CultureInfo.InvariantCulture)
            + " endedUtc=" + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            + " elapsedMs=" + _previous.ToString("F3", CultureInfo.InvariantCulture)
            + " " + string.Join(" ", _phases)
            + operations;
        try
        {
            _report(line);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(line + " (startup.timing sink failed: " + ex + ")");
        }
    }
}
