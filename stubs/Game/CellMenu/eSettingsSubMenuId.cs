// Stand-in for the game's eSettingsSubMenuId, written from ForgeCore's callers.
namespace CellMenu;

/// <summary>The sub-pages of the settings page.</summary>
public enum eSettingsSubMenuId
{
    None,
    Sound,
    Hud,
    AdvancedGraphics,
    KeyMapping,
}
