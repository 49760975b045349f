// Stand-in for the game's CM_PageLoadout, written from ForgeCore's callers.
namespace CellMenu;


/// <summary>The loadout page of the main menu. Current is set by a test.</summary>
public class CM_PageLoadout : CM_PageBase
{
    public CM_PageLoadout(nint pointer) : base(pointer)
    {
    }

    public CM_PageLoadout() : base(0)
    {
    }

    public static CM_PageLoadout Current { get; set; }

    public CM_Item m_readyButton;

    /// <summary>The players' bars on the page.</summary>
    public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<CM_PlayerLobbyBar> m_playerLobbyBars;

    public CM_Item m_dropButton;

    public void OnReadyButtonClicked()
    {
    }

    public void EXT_StartExpedition()
    {
    }
}
