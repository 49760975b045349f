// Stand-in for the game's ePowerGeneratorStatus, written from ForgeCore's callers.
namespace LevelGeneration;

/// <summary>A power generator's status.</summary>
public enum ePowerGeneratorStatus
{
    UnPowered,
    Powered,
}
