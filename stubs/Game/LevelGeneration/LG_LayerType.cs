// Stand-in for the game's LG_LayerType, written from ForgeCore's callers.

namespace LevelGeneration;

public enum LG_LayerType : byte
{
}
