// Stand-in for the game's focus-state manager (FocusStateManager), written from ForgeCore's callers.
public static class FocusStateManager
{
    /// <summary>What the player's input goes to now; the start or a test sets it.</summary>
    public static eFocusState CurrentState { get; set; }
}
