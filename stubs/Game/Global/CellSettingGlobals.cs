// Stand-in for the game's CellSettingGlobals, written from ForgeCore's callers.

/// <summary>The settings page's names for the mouse buttons and for its key-binding rows; a test sets them.</summary>
public static class CellSettingGlobals
{
    public static readonly Dictionary<int, string> MouseButtonNames = new();
    public static readonly Dictionary<(InputAction, bool), string> KeyBindingTitles = new();

    public static string GetMouseButtonName(int button)
        => MouseButtonNames.TryGetValue(button, out var name) ? name : "Mouse " + button;

    public static string GetKeyBindingTitle(InputAction action, bool negative)
        => KeyBindingTitles.TryGetValue((action, negative), out var title) ? title : action.ToString();
}
