using ForgeCore;

namespace ForgeUI;

/// <summary>
/// The warden's brief the game last put on its intel panel: its text, how long the game wanted
/// it up, and whether it came as a priority message. <see cref="Version"/> moves with each.
/// </summary>
public sealed class GameWardenIntel
{
    private static bool _subscribed;

    internal GameWardenIntel() { }

    public int Version { get; private set; }
    public string Text { get; private set; } = "";
    public float Duration { get; private set; }
    public bool Priority { get; private set; }

    /// <summary>Hears every message the game shows on its intel panel.</summary>
    internal static void Subscribe()
    {
        if (_subscribed) return;
        _subscribed = true;
        GameHooks.SubObjectiveShown.After((message, ran) => { if (ran) UIKit.Intel.Shown(message, false); });
        GameHooks.PrioritySubObjectiveShown.After((message, ran) => { if (ran) UIKit.Intel.Shown(message, true); });
    }

    internal void Shown(IntelMessage message, bool priority)
    {
        // An added message shows after what was there.
        Text = message.IsAdditional ? (message.LastText ?? "") + (message.NewText ?? "") : message.NewText ?? "";
        Duration = message.Duration;
        Priority = priority;
        Version++;
    }
}
