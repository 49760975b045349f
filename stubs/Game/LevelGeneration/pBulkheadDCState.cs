// Stand-in for the game's pBulkheadDCState, written from ForgeCore's callers.

namespace LevelGeneration;

public struct pBulkheadDCState
{
    public eBulkheadDCStatus status;
}
