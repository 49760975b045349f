// Stand-in for the game's pResourceContainerItemState, written from ForgeCore's callers.
namespace LevelGeneration;

/// <summary>A resource container's synced state.</summary>
public struct pResourceContainerItemState
{
    public eResourceContainerStatus status;
}
