/*
 * Connects the level factory's three build events to managed handlers. The first handler
 * registered for an event subscribes one native delegate, and that delegate dispatches to every
 * handler in the matching Observers list. Each handler runs inside its own try/catch, so a failing
 * handler is logged and the rest still run.
 */
using System;
using HarmonyLib;
using LevelGeneration;

namespace ForgeCore;

public static class FactoryEvents
{
    // ForgeCore holds a single registration per game build event and fans
    // out to any number of handlers.
    private static Il2CppSystem.Action? _started, _finished;
    private static Il2CppSystem.Action<LG_Factory.BatchName>? _batch;

    public static IDisposable OnBuildStart(Action handler)
    {
        // The native subscription happens only on the first registration; the static field keeps
        // the converted delegate referenced and records that the hookup is done.
        if (_started == null)
        {
            _started = (Il2CppSystem.Action)new Action(() => Raise(Started, "build-start"));
            LG_Factory.OnFactoryBuildStart += _started;
        }
        // The returned IDisposable comes from the observer list, not from the native event
        // subscription.
        return Started.Add(handler);
    }

    public static IDisposable OnBuildDone(Action handler)
    {
        if (_finished == null)
        {
            _finished = (Il2CppSystem.Action)new Action(() => Raise(Finished, "build-done"));
            LG_Factory.OnFactoryBuildDone += _finished;
        }
        return Finished.Add(handler);
    }

    public static IDisposable OnBatchDone(Action<LG_Factory.BatchName> handler)
    {
        if (_batch == null)
        {
            _batch = (Il2CppSystem.Action<LG_Factory.BatchName>)new Action<LG_Factory.BatchName>(RaiseBatch);
            LG_Factory.OnFactoryBatchDone += _batch;
        }
        return Batches.Add(handler);
    }

    private static void Raise(Observers<Action> handlers, string key)
    {
        foreach (var handler in handlers.Items)
        {
            // Failures are caught per handler, so later handlers still run and the exception does
            // not propagate into the game's event.
            try { handler(); }
            catch (Exception ex) { Log.For("ForgeCore").ErrorOnce($"A factory {key} handler failed: {ex}"); }
        }
    }

    private static void RaiseBatch(LG_Factory.BatchName batch)
    {
        foreach (var handler in Batches.Items)
        {
            try { handler(batch); }
            catch (Exception ex) { Log.For("ForgeCore").ErrorOnce($"A factory batch-done handler failed: {ex}"); }
        }
    }

    private static readonly Observers<Action> Started = new();
    private static readonly Observers<Action> Finished = new();
    private static readonly Observers<Action<LG_Factory.BatchName>> Batches = new();
}
