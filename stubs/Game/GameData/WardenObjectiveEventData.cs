// Stand-in for the game's WardenObjectiveEventData, written from ForgeCore's callers.
namespace GameData;

/// <summary>One world event of an objective.</summary>
public class WardenObjectiveEventData : Il2CppSystem.Object
{
    public WardenObjectiveEventData(nint pointer) : base(pointer) { }
    public WardenObjectiveEventData() : base(0) { }
}
