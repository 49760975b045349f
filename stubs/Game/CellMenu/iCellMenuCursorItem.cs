// Stand-in for the game's iCellMenuCursorItem, written from ForgeCore's callers: an interface of the game, a view of an object.
namespace CellMenu;

/// <summary>An item the menu cursor can be over.</summary>
public class iCellMenuCursorItem : Il2CppSystem.Object
{
    public iCellMenuCursorItem(nint pointer) : base(pointer)
    {
    }
}
