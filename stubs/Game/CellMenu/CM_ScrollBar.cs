// Stand-in for the game's scroll bar of a scroll window, written from ForgeCore's callers.
namespace CellMenu;

/// <summary>A scroll window's bar.</summary>
public class CM_ScrollBar : UnityEngine.MonoBehaviour
{
    public CM_ScrollBar(nint pointer) : base(pointer)
    {
    }

    public CM_ScrollBar() : base(0)
    {
    }

    public void SetHandlePosition(float position, float windowHeight)
    {
    }
}
