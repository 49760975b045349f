// Stand-in for the game's pDimensionPortalState, written from ForgeCore's callers.

namespace LevelGeneration;

public struct pDimensionPortalState
{
    public eDimensionPortalStatus status;

    public bool isClosed;

    public bool isSequenceIncomplete;
}
