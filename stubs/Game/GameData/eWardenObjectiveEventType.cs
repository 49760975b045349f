// Stand-in for the game's eWardenObjectiveEventType, written from ForgeCore's callers.
namespace GameData;

/// <summary>What a world event does; None only shows its intel.</summary>
public enum eWardenObjectiveEventType
{
    None = 0,
}
