// Stand-in for the game's SNet_SessionHub, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace SNetwork;

/// <summary>The players in the session. ForgeCore patches AddPlayerToSession and RemovePlayerFromSession.</summary>
public class SNet_SessionHub : Il2CppSystem.Object
{
    public SNet_SessionHub(nint pointer) : base(pointer) { }
    public SNet_SessionHub() : base(0) { }

    /// <summary>ForgeCore names no value: it passes the default.</summary>
    public enum eSessionType { }

    public Il2CppSystem.Collections.Generic.List<SNet_Player> PlayersInSession = new();

    /// <summary>Opens a lobby for the local player, who is then its master, in it and in the first slot, and the game
    /// is in the lobby.</summary>
    public void CreateHub(LobbyType lobbyType, bool isPublic, eSessionType sessionType)
    {
        SNet.IsInLobby = true;
        SNet.Master = SNet.LocalPlayer;
        SNet_Events.OnMasterChanged?.Invoke();
        if (SNet.LocalPlayer != null)
        {
            SNet.LocalPlayer.IsInSessionHub = true;
            if (!SNet.LobbyPlayers.Contains(SNet.LocalPlayer)) SNet.LobbyPlayers.Add(SNet.LocalPlayer);
            SNet.Slots.PlayerSlots[0] = SNet.LocalPlayer;
            SNet.LocalPlayer.Slot = 0;
            SNet.LocalPlayer.IsInSlot = true;
        }
        GameStateManager.ChangeState(eGameStateName.Lobby);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPlayerToSession(SNet_Player player)
    {
        if (player != null && !PlayersInSession.Contains(player)) PlayersInSession.Add(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePlayerFromSession(SNet_Player player)
    {
        if (player != null) PlayersInSession.Remove(player);
    }
}
