// Stand-in for the game's ePickupItemStatus, written from ForgeCore's callers.
namespace LevelGeneration;

/// <summary>A pickup item's status.</summary>
public enum ePickupItemStatus
{
}
