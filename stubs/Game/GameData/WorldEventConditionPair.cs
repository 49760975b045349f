// Stand-in for the game's WorldEventConditionPair, written from ForgeCore's callers.
namespace GameData;

/// <summary>The condition a world event waits on; index -1 for none.</summary>
public struct WorldEventConditionPair
{
    public int ConditionIndex;
}
