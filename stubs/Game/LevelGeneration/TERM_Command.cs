// Stand-in for the game's TERM_Command, written from ForgeCore's callers.
namespace LevelGeneration;

/// <summary>A terminal command.</summary>
public enum TERM_Command
{
}
