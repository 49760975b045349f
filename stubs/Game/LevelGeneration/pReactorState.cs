// Stand-in for the game's pReactorState, written from ForgeCore's callers.
namespace LevelGeneration;

/// <summary>A reactor's synced state.</summary>
public struct pReactorState
{
    public eReactorStatus status;
    public float stateProgress;
}
