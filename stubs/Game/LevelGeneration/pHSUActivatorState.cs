// Stand-in for the game's pHSUActivatorState, written from ForgeCore's callers.

namespace LevelGeneration;

public struct pHSUActivatorState
{
    public eHSUActivatorStatus status;

    public bool isSequenceIncomplete;
}
