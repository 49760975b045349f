// Stand-in for the game's CellSettingGlobals, written from ForgeCore's callers.

/// <summary>The settings page's names for the mouse buttons and for its key-binding rows.</summary>
public static class CellSettingGlobals
{
    public static string GetMouseButtonName(int button) => "Mouse " + button;

    public static string GetKeyBindingTitle(InputAction action, bool negative) => action.ToString();
}
