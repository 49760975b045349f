// Stand-in for the game's CM_MenuBar, written from ForgeCore's callers.
namespace CellMenu;

/// <summary>The bar along the top of the main menu, with its pop-ups.</summary>
public class CM_MenuBar : UnityEngine.MonoBehaviour
{
    public CM_MenuBar(nint pointer) : base(pointer)
    {
    }

    public CM_MenuBar() : base(0)
    {
    }

    /// <summary>The transform the bar's items stand under, and the prefab its items are made from.</summary>
    public UnityEngine.Transform m_root;
    public UnityEngine.GameObject m_menuBarItemPrefab;

    /// <summary>The bar's pop-up windows.</summary>
    public CM_ScrollWindow m_popupQuit;
    public CM_ScrollWindow m_popupExitLobby;
    public CM_ScrollWindow m_popupReturnToLobby;
}
