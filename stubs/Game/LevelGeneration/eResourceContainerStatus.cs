// Stand-in for the game's eResourceContainerStatus, written from ForgeCore's callers.
namespace LevelGeneration;

/// <summary>A resource container's status.</summary>
public enum eResourceContainerStatus
{
    Open,
    ClosingForever,
}
