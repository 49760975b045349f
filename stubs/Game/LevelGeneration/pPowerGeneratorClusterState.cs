// Stand-in for the game's pPowerGeneratorClusterState, written from ForgeCore's callers.

namespace LevelGeneration;

public struct pPowerGeneratorClusterState
{
    public int currentFogStepIndex;
}
