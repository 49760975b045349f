using System;
using System.Collections.Generic;

namespace ForgeCore;

/// <summary>One mod's loggers.</summary>
/// <remarks>
/// It owns its dedupe sets and writes through the sink it was handed, so a mod never labels or throttles its messages by hand.
/// </remarks>
public sealed class ModLog
{
    /// <summary>
    /// This is kept apart from _seen. A claimed key never suppresses a message, and a written
    /// message never claims a key.
    /// </summary>
    private readonly HashSet<string> _keys =
        new HashSet<string>(StringComparer.Ordinal);

    /// <summary>Messages already written, so that a repeating error is reported once.</summary>
    private readonly HashSet<string> _seen =
        new HashSet<string>(StringComparer.Ordinal);

    private readonly Action<string> _sink;

    internal ModLog(string modId, Action<string> sink)
    {
        ModId = modId;
        _sink = sink;
    }

    public string ModId { get; }

    /// <summary>Writes the message every time.</summary>
    public void Error(string message) => Write(message);

    public void Error(string code, string detail) => Write(code + ": " + detail);

    /// <summary>
    /// The dedupe key is the joined text, so the same code with a new detail is written again.
    /// </summary>
    public void ErrorOnce(string code, string detail) => ErrorOnce(code + ": " + detail);

    /// <summary>Writes the message only the first time it is seen.</summary>
    public void ErrorOnce(string message)
    {
        // Only the set check is locked. The sink runs outside the lock, so a slow sink does not
        // hold it.
        lock (_seen)
            if (!_seen.Add(message))
                return;
        Write(message);
    }

    /// <summary>
    /// Each subscriber runs in its own try, so one that throws does not stop the rest. Null means
    /// none subscribed.
    /// </summary>
    public void RaiseEach(Action handlers, string code, string what)
    {
        if (handlers == null)
            return;
        foreach (Delegate subscriber in handlers.GetInvocationList())
        {
            try { ((Action)subscriber)(); }
            catch (Exception e) { Failed(code, what, e); }
        }
    }

    public void RaiseEach<T>(Action<T> handlers, T arg, string code, string what)
    {
        if (handlers == null)
            return;
        foreach (Delegate subscriber in handlers.GetInvocationList())
        {
            try { ((Action<T>)subscriber)(arg); }
            catch (Exception e) { Failed(code, what, e); }
        }
    }

    public void RaiseEach<T1, T2>(Action<T1, T2> handlers, T1 arg1, T2 arg2, string code, string what)
    {
        if (handlers == null)
            return;
        foreach (Delegate subscriber in handlers.GetInvocationList())
        {
            try { ((Action<T1, T2>)subscriber)(arg1, arg2); }
            catch (Exception e) { Failed(code, what, e); }
        }
    }

    public void RaiseEach<T1, T2, T3>(Action<T1, T2, T3> handlers, T1 arg1, T2 arg2, T3 arg3, string code, string what)
    {
        if (handlers == null)
            return;
        foreach (Delegate subscriber in handlers.GetInvocationList())
        {
            try { ((Action<T1, T2, T3>)subscriber)(arg1, arg2, arg3); }
            catch (Exception e) { Failed(code, what, e); }
        }
    }

    /// <summary>
    /// The exception text, including its stack trace, is part of the message, so a failure that
    /// repeats the same way is written once.
    /// </summary>
    private void Failed(string code, string what, Exception error) =>
        ErrorOnce(code, "A " + what + " handler failed: " + error);

    /// <summary>Claims a key; true only the first time it is claimed.</summary>
    internal bool FirstReport(string key)
    {
        lock (_keys)
            return _keys.Add(key);
    }

    private void Write(string message)
    {
        // Sink failures stop here, so Error and ErrorOnce do not throw because of the sink.
        try
        {
            _sink(message);
        }
        catch (Exception sinkError)
        {
            // The fallback must not fail the caller that was reporting something else.
            Console.Error.WriteLine(ModId + ": " + message + " (log sink failed: " + sinkError + ")");
        }
    }
}
