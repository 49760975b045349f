/*
 * Relays the level generator's build-start, build-done and batch-done events to managed handlers.
 * Each On method hooks its game event only on the first subscription, keeping the converted
 * delegate in a static field so that the hook is added once, and then adds the handler to that
 * event's observer list, returning the list's IDisposable. When the game fires the event, Raise or
 * RaiseBatch walks the list and calls each handler inside its own try block, so one failing
 * handler is logged and the others still run.
 */
using System;
using LevelGeneration;

namespace ForgeCore;

/// <summary>The generator events.</summary>
public static class FactoryEvents
{
    /// <summary>
    /// These fields keep the converted delegates referenced. Null here means the matching
    /// LG_Factory event has not been hooked yet.
    /// </summary>
    private static Il2CppSystem.Action? _started;
    private static Il2CppSystem.Action? _finished;
    private static Il2CppSystem.Action<LG_Factory.BatchName>? _batch;

    /// <summary>Runs when the build starts.</summary>
    public static IDisposable OnBuildStart(Action handler)
    {
        if (_started is null)
        {
            // The two casts turn the managed lambda into the Il2CppSystem.Action type that the
            // game's event takes.
            _started = (Il2CppSystem.Action)(System.Action)(() => Raise(Started, "build-start"));
            LG_Factory.OnFactoryBuildStart += _started;
        }
        return Started.Add(handler);
    }

    /// <summary>Runs when the build is done.</summary>
    public static IDisposable OnBuildDone(Action handler)
    {
        if (_finished is null)
        {
            _finished = (Il2CppSystem.Action)(System.Action)(() => Raise(Finished, "build-done"));
            LG_Factory.OnFactoryBuildDone += _finished;
        }
        return Finished.Add(handler);
    }

    /// <summary>Runs after each named batch.</summary>
    public static IDisposable OnBatchDone(Action<LG_Factory.BatchName> handler)
    {
        if (_batch is null)
        {
            _batch = (Il2CppSystem.Action<LG_Factory.BatchName>)(Action<LG_Factory.BatchName>)RaiseBatch;
            LG_Factory.OnFactoryBatchDone += _batch;
        }
        return Batches.Add(handler);
    }

    /// <summary>
    /// The key only names the event in the error text, so that a build-start failure can be told
    /// apart from a build-done failure.
    /// </summary>
    private static void Raise(Observers<Action> handlers, string key)
    {
        foreach (var handler in handlers.Items)
        {
            try { handler(); }
            catch (Exception exception)
            {
                Log.For("ForgeCore").ErrorOnce($"A factory {key} handler failed: {exception}");
            }
        }
    }

    private static void RaiseBatch(LG_Factory.BatchName batch)
    {
        foreach (var handler in Batches.Items)
        {
            try { handler(batch); }
            catch (Exception exception)
            {
                Log.For("ForgeCore").ErrorOnce($"A factory batch-done handler failed: {exception}");
            }
        }
    }

    private static readonly Observers<Action> Started = new();
    private static readonly Observers<Action> Finished = new();
    private static readonly Observers<Action<LG_Factory.BatchName>> Batches = new();
}
