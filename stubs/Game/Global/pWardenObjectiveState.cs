// Stand-in for the game's pWardenObjectiveState, written from ForgeCore's callers.

/// <summary>The expedition's objective state, by layer.</summary>
public struct pWardenObjectiveState
{
    public eWardenObjectiveStatus second_status;

    public eWardenObjectiveStatus third_status;
}
