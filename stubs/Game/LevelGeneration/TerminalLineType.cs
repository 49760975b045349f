// Stand-in for the game's TerminalLineType, written from ForgeCore's callers.

namespace LevelGeneration;

public enum TerminalLineType
{
}
