// Stand-in for the game's eDimensionPortalStatus, written from ForgeCore's callers.

namespace LevelGeneration;

public enum eDimensionPortalStatus
{
}
