// Stand-in for the game's iScrollWindowContent, written from ForgeCore's callers: an interface of the game, a view of an object.
namespace CellMenu;

/// <summary>A row of a scroll window, as the window lists it.</summary>
public class iScrollWindowContent : Il2CppSystem.Object
{
    public iScrollWindowContent(nint pointer) : base(pointer)
    {
    }
}
