// Stand-in for the game's WardenObjectiveEventData, written from ForgeCore's callers.
namespace GameData;

/// <summary>One world event of an objective.</summary>
public class WardenObjectiveEventData : Il2CppSystem.Object
{
    public WardenObjectiveEventData(nint pointer) : base(pointer) { }
    public WardenObjectiveEventData() : base(0) { }

    /// <summary>What the event does, the condition it waits on, its intel text and how long the intel shows.</summary>
    public eWardenObjectiveEventType Type;
    public WorldEventConditionPair Condition;
    public Localization.LocalizedText WardenIntel;
    public float Duration = 6f;
}
