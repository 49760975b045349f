using System;
using System.Collections.Generic;

namespace ForgeCore;

/// <summary>
/// Work a mod queued that must run once the player has landed. Steps leave in
/// the order they were queued, one per tick.
/// </summary>
internal static class LandingWork
{
    private static readonly Queue<(string Owner, string Name, Action Step)> Steps = new();

    internal static void Add(string owner, string name, Action step) => Steps.Enqueue((owner, name, step));

    internal static void Tick()
    {
        // Before landing nothing leaves; queued steps wait rather than being dropped.
        if (Steps.Count == 0 || !GameEventSources.Landed)
            return;
        // Dequeued before running, so a step that throws is logged and never retried.
        var (owner, name, step) = Steps.Dequeue();
        try
        {
            step();
        }
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce("core-landing-step-failed",
                "The landing step " + owner + "/" + name + " failed: " + ex);
        }
    }
}
