// Stand-in for the game's CM_PopupOverlay, written from ForgeCore's callers.
namespace CellMenu;

/// <summary>A pop-up over a page.</summary>
public class CM_PopupOverlay : CM_Item
{
    public CM_PopupOverlay(nint pointer) : base(pointer)
    {
    }

    public CM_PopupOverlay() : base(0)
    {
    }

    /// <summary>The page the pop-up stands over.</summary>
    public CM_PageBase m_pageBase;
}
