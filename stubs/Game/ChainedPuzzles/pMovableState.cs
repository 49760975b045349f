// Stand-in for the game's pMovableState, written from ForgeCore's callers.

namespace ChainedPuzzles;

/// <summary>A moving scan's place on its path.</summary>
public struct pMovableState
{
    public float lerp;

    public bool paused;
}
