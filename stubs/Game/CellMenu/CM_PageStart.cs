// Stand-in for the game's CM_PageStart, written from ForgeCore's callers.
namespace CellMenu;


/// <summary>The start page.</summary>
public class CM_PageStart : UnityEngine.MonoBehaviour
{
    public CM_PageStart(nint pointer) : base(pointer)
    {
    }

    public CM_PageStart() : base(0)
    {
    }

    public bool m_ready;

    /// <summary>Start leads on to the rundown page.</summary>
    public void EXT_PressStart() => GuiManager.MainMenuLayer.ChangePage(eCM_MenuPage.Rundown, false);
}
