// Stand-in for the game's SNet, written from ForgeCore's callers: the local player, the master, the session hub,
// the lobby and the slots as records that the start or a test fills. One process, no server.
namespace SNetwork;

/// <summary>The game's networking front: who this machine is, who the master is, who is in the session.</summary>
public static class SNet
{
    public static SNet_Player LocalPlayer { get; set; }
    public static SNet_Player Master { get; set; }
    public static SNet_SessionHub SessionHub { get; set; }
    public static SNet_PlayerSlotManager Slots { get; set; }
    public static SNet_SyncManager Sync { get; set; }
    public static SNet_Capture Capture { get; set; }

    public static bool IsMaster => LocalPlayer != null && Master == LocalPlayer;
    public static bool IsInLobby { get; set; }

    /// <summary>The players of the lobby this machine is in.</summary>
    public static Il2CppSystem.Collections.Generic.List<SNet_Player> LobbyPlayers { get; set; } = new();

    /// <summary>The player with this lookup among the local player, the master, the session's and the lobby's players.</summary>
    public static bool TryGetPlayer(ulong lookup, out SNet_Player player)
    {
        player = null;
        if (lookup == 0) return false;
        if (LocalPlayer != null && LocalPlayer.Lookup == lookup) player = LocalPlayer;
        else if (Master != null && Master.Lookup == lookup) player = Master;
        else player = Find(SessionHub?.PlayersInSession, lookup) ?? Find(LobbyPlayers, lookup);
        return player != null;
    }

    private static SNet_Player Find(Il2CppSystem.Collections.Generic.List<SNet_Player> players, ulong lookup)
    {
        if (players == null) return null;
        for (var i = 0; i < players.Count; i++)
            if (players[i]?.Lookup == lookup) return players[i];
        return null;
    }
}
