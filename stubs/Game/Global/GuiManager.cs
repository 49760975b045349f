// Stand-in for the game's GuiManager, written from ForgeCore's callers: the live GUI layers, which the start or a
// test sets.
using UnityEngine;

public class GuiManager : MonoBehaviour
{
    public GuiManager(nint pointer) : base(pointer) { }
    public GuiManager() : base(0) { }

    public static GuiManager Current { get; set; }

    public static PlayerGuiLayer PlayerLayer { get; set; }
    public static InteractionGuiLayer InteractionLayer { get; set; }
    public static NavMarkerLayer NavMarkerLayer { get; set; }
    public static CrosshairGuiLayer CrosshairLayer { get; set; }

    /// <summary>The root the GUI's layers and cameras stand under.</summary>
    public Transform m_root;
    public PlayerGuiLayer m_playerLayer;
    public SyncedNavMarkerWrapper m_locatorBeacon;
    public SyncedNavMarkerWrapper m_terminalPing;

    public static void AttemptSetPlayerPingStatus(Player.PlayerAgent player, bool status, Vector3 worldPos, eNavMarkerStyle style)
    {
    }

    public static MainMenuGuiLayer MainMenuLayer { get; set; }
}
