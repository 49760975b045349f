// Stand-in for the game's eClusterStatus, written from ForgeCore's callers.

namespace ChainedPuzzles;

public enum eClusterStatus
{
    FinishedAndReady,
}
