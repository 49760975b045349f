// Stand-in for the game's CM_PlayerLobbyBar, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
namespace CellMenu;

/// <summary>A player's bar on the loadout page.</summary>
public class CM_PlayerLobbyBar : UnityEngine.MonoBehaviour
{
    public CM_PlayerLobbyBar(nint pointer) : base(pointer)
    {
    }

    public CM_PlayerLobbyBar() : base(0)
    {
    }

    /// <summary>Writes the weapon window's texts for the bar's player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWeaponWindowInfo()
    {
    }

    /// <summary>The size of the bar's pop-up window and of a weapon's info box in it.</summary>
    public const float POPUP_WIDTH = 1000f;
    public const float POPUP_HEIGHT = 800f;
    public const float WEAPON_INFOBOX_WIDTH = 600f;

    /// <summary>The bar's player, its name and status texts and its section headers.</summary>
    public SNetwork.SNet_Player m_player;
    public TMPro.TextMeshPro m_nickText;
    public TMPro.TextMeshPro m_statusText;
    public TMPro.TextMeshPro m_weaponsHeaderText;
    public TMPro.TextMeshPro m_boosterImplantsHeaderText;

    /// <summary>The APPAREL button, the gear slots and the holder of the booster slots.</summary>
    public CM_LobbyScrollItem m_clothesButton;
    public Il2CppSystem.Collections.Generic.Dictionary<Player.InventorySlot, CM_InventorySlotItem> m_inventorySlotItems = new();
    public UnityEngine.Transform m_boosterImplantSlotHolder;

    /// <summary>The bar's pop-up window and the prefabs of its cards and of a weapon's info box.</summary>
    public CM_ScrollWindow m_popupScrollWindow;
    public UnityEngine.GameObject m_scrollWindowCardPrefab;
    public UnityEngine.GameObject m_popupInfoBoxWeaponPrefab;

    public void ShowPopup()
    {
        if (m_popupScrollWindow != null) m_popupScrollWindow.SetVisible(true);
    }

    public void HidePopup()
    {
        if (m_popupScrollWindow != null) m_popupScrollWindow.SetVisible(false);
    }

    /// <summary>The bar's own pop-ups: each readies the window for its list and shows it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowWeaponSelectionPopup(Player.InventorySlot slot) => Popup();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowClothesSelect() => Popup();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowBoosterImplantTeamView() => Popup();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowBoosterImplantSelect(int category) => Popup();

    private void Popup()
    {
        if (m_popupScrollWindow != null) m_popupScrollWindow.ClearContent();
        ShowPopup();
    }
}
