// Stand-in for the game's eDoorStatus, written from ForgeCore's callers.
namespace LevelGeneration;

/// <summary>A door's status.</summary>
public enum eDoorStatus
{
    Open,
    Destroyed,
    FatalOpen,
}
