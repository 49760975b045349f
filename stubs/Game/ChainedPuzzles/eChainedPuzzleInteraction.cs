// Stand-in for the game's eChainedPuzzleInteraction, written from ForgeCore's callers.
namespace ChainedPuzzles;

/// <summary>An interaction with a chained puzzle.</summary>
public enum eChainedPuzzleInteraction
{
}
