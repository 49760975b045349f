// Stand-in for the game's eHSUActivatorStatus, written from ForgeCore's callers.

namespace LevelGeneration;

public enum eHSUActivatorStatus
{
}
