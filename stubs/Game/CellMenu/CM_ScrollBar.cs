// Stand-in for the game's scroll bar of a scroll window, written from ForgeCore's callers.
namespace CellMenu;

/// <summary>A scroll window's bar: where its handle stands.</summary>
public class CM_ScrollBar : UnityEngine.MonoBehaviour
{
    public CM_ScrollBar(nint pointer) : base(pointer)
    {
    }

    public CM_ScrollBar() : base(0)
    {
    }

    /// <summary>The handle's place, 0 at the top to 1 at the bottom, and the window height it was set for.</summary>
    public float m_handlePosition;
    public float m_windowHeight;

    public void SetHandlePosition(float position, float windowHeight)
    {
        m_handlePosition = position;
        m_windowHeight = windowHeight;
    }
}
