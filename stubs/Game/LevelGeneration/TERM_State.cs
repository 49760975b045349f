// Stand-in for the game's TERM_State, written from ForgeCore's callers.

namespace LevelGeneration;

public enum TERM_State
{
    Inactive,
    Active,
    Error,
}
