// Stand-in for the game's eCellSettingID, written from ForgeCore's callers.
namespace CellMenu;

/// <summary>The game's settings, by id.</summary>
public enum eCellSettingID
{
    None = 0,
    DigitalGain = 1,
}
