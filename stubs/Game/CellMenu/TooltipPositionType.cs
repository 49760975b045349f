// Stand-in for the game's TooltipPositionType, written from ForgeCore's callers.
namespace CellMenu;

/// <summary>Where a menu item's tooltip stands.</summary>
public enum TooltipPositionType
{
    Default,
}
