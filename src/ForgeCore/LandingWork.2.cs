namespace ForgeCore;

/// <summary>
/// Queued steps that run only while the game is in the OutLevel or OptionsMenu state: one step per
/// frame, in the order they were added. A step that throws is logged and dropped.
/// </summary>
public static class LandingWork
{
    /// <summary>Hooks the per-frame tick that runs queued steps.</summary>
    internal static void Start() => Frame.OnUpdate("EvtaNix.ForgeCore", Tick);

    /// <summary>Queues a step; each runs once, and no removal is exposed.</summary>
    public static void Add(string owner, string name, Action step) => Steps.Enqueue((owner, name, step));

    private static void Tick()
    {
        // An empty queue skips the state read.
        if (Steps.Count == 0) return;

        switch (GameStateManager.CurrentStateName)
        {
            case eGameStateName.OutLevel:
            case eGameStateName.OptionsMenu:
                // Only one step runs per frame, so a long queue is spread over frames.
                var (owner, name, step) = Steps.Dequeue();
                // The step is dequeued before it runs, so a step that throws is dropped, never
                // retried.
                try { step(); }
                catch (Exception e)
                {
                    Plugin.Logger.ErrorOnce("core-landing-step-failed", $"The landing step {owner}/{name} failed: {e}");
                }
                break;
        }
    }

    private static readonly Queue<(string Owner, string Name, Action Step)> Steps = new();
}
