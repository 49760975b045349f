// Stand-in for the game's CM_Cursor, written from ForgeCore's callers.
namespace CellMenu;

/// <summary>The menu's cursor.</summary>
public class CM_Cursor : UnityEngine.MonoBehaviour
{
    public CM_Cursor(nint pointer) : base(pointer)
    {
    }

    public CM_Cursor() : base(0)
    {
    }
}
