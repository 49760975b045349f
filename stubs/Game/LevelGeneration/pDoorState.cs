// Stand-in for the game's pDoorState, written from ForgeCore's callers.
namespace LevelGeneration;

/// <summary>A door's synced state.</summary>
public struct pDoorState
{
    public eDoorStatus status;
    public float animProgress;
    public bool hasBeenOpenedDuringGame;
}
