// Stand-in for the game's eReactorStatus, written from ForgeCore's callers.
namespace LevelGeneration;

/// <summary>A reactor's status.</summary>
public enum eReactorStatus
{
    Inactive_Idle,
    Active_Idle,
}
