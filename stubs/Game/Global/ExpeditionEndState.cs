// Stand-in for the game's ExpeditionEndState, written from ForgeCore's callers.
/// <summary>How an expedition ended.</summary>
public enum ExpeditionEndState
{
    Success,
}
