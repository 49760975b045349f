// Stand-in for the game's eWardenObjectiveStatus, written from ForgeCore's callers.

public enum eWardenObjectiveStatus
{
    WardenObjective_Success,
}
