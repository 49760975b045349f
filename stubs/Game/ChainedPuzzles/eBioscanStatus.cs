// Stand-in for the game's eBioscanStatus, written from ForgeCore's callers.

namespace ChainedPuzzles;

public enum eBioscanStatus
{
    Waiting,
    Scanning,
}
