// Stand-in for the game's WorldEventManager, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using GameData;

/// <summary>Runs the level's world events.</summary>
public class WorldEventManager : Il2CppSystem.Object
{
    public WorldEventManager(nint pointer) : base(pointer) { }
    public WorldEventManager() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ExecuteEvent_Internal(WardenObjectiveEventData e, float currentDuration) => true;

    /// <summary>The level's manager; none outside a level until the start or a test sets one.</summary>
    public static WorldEventManager Current { get; set; }

    /// <summary>
    /// Runs an event: an event with a Warden intel shows it on the local player's intel
    /// panel for its duration.
    /// </summary>
    public static void ExecuteEvent(WardenObjectiveEventData eventToTrigger, float currentDuration)
    {
        ExecuteEvent_Internal(eventToTrigger, currentDuration);
        var panel = GuiManager.Current?.m_playerLayer?.m_wardenIntel;
        var intel = eventToTrigger.WardenIntel;
        if (panel == null || intel == null) return;
        var text = intel.Id != 0 ? Localization.Text.Get(intel.Id) : intel.UntranslatedText;
        panel.ShowIntel(text ?? "", eventToTrigger.Duration);
    }
}
