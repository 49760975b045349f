// Stand-in for the game's pPowerGeneratorState, written from ForgeCore's callers.
namespace LevelGeneration;

/// <summary>A power generator's synced state.</summary>
public struct pPowerGeneratorState
{
    public ePowerGeneratorStatus status;
}
