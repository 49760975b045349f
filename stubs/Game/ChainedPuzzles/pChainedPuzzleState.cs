// Stand-in for the game's pChainedPuzzleState, written from ForgeCore's callers.
namespace ChainedPuzzles;

/// <summary>A chained puzzle's synced state.</summary>
public struct pChainedPuzzleState
{
    public eChainedPuzzleStatus status;
    public bool isActive;
    public bool isSolved;
}
