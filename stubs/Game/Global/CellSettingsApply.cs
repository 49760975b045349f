// Stand-in for the game's CellSettingsApply (global namespace), written from ForgeCore's callers: it applies a
// setting to the game.
public static class CellSettingsApply
{
    public static void ApplyMasterVolume(float value)
    {
    }
}
