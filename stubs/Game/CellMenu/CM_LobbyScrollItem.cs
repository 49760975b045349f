// Stand-in for the game's CM_LobbyScrollItem, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
namespace CellMenu;

/// <summary>A card of the lobby bar (APPAREL, a weapon, a booster).</summary>
public class CM_LobbyScrollItem : CM_Item
{
    public CM_LobbyScrollItem(nint pointer) : base(pointer)
    {
    }

    public CM_LobbyScrollItem() : base(0)
    {
    }

    /// <summary>A press on the card: its press event runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public new void OnBtnPress() => m_onBtnPress?.Invoke();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoverIn() => m_isHovering = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoverOut() => m_isHovering = false;

    /// <summary>The card's name, its info pop-up and whether that is used, and its lobby bar.</summary>
    public TMPro.TextMeshPro m_nameText;
    public RectTransformComp m_infoPopup;
    public bool m_useInfoPopup = true;
    public CM_PlayerLobbyBar m_parentBar;
}
