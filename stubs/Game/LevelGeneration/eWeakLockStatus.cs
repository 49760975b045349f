// Stand-in for the game's eWeakLockStatus, written from ForgeCore's callers.

namespace LevelGeneration;

public enum eWeakLockStatus
{
}
