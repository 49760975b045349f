// Stand-in for the game's eChainedPuzzleStatus, written from ForgeCore's callers.
namespace ChainedPuzzles;

/// <summary>A chained puzzle's status.</summary>
public enum eChainedPuzzleStatus
{
    Running,
    Solved,
}
