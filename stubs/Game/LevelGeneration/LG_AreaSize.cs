// Stand-in for the game's LG_AreaSize, written from ForgeCore's callers.

namespace LevelGeneration;

public enum LG_AreaSize
{
}
