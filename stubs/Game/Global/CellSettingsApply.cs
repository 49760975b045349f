// Stand-in for the game's CellSettingsApply (global namespace), written from ForgeCore's callers: it applies a
// setting to the game; here the applied master volume is kept so it can be read back.
public static class CellSettingsApply
{
    /// <summary>The master volume last applied to the game's sound engine.</summary>
    public static float AppliedMasterVolume { get; private set; } = 1f;

    public static void ApplyMasterVolume(float value) => AppliedMasterVolume = value;
}
