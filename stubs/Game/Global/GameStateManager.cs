// Stand-in for the game's GameStateManager, written from ForgeCore's callers.
/// <summary>The game's state machine.</summary>
public class GameStateManager : Il2CppSystem.Object
{
    public GameStateManager(nint pointer) : base(pointer) { }
    public GameStateManager() : base(0) { }

    public static eGameStateName CurrentStateName;

    /// <summary>Whether the local player is ready.</summary>
    public static bool IsReady => SNetwork.SNet.LocalPlayer?.IsReady == true;

    /// <summary>Whether every player of the lobby is ready, the bots only when they are included.</summary>
    public static bool IsEveryoneReady(bool includeBots)
    {
        foreach (var player in SNetwork.SNet.LobbyPlayers)
            if (!player.IsReady && (includeBots || !player.IsBot))
                return false;
        return true;
    }

    /// <summary>Moves the game to a state; the game-API library tells its listeners.</summary>
    internal static void ChangeState(eGameStateName next)
    {
        var was = CurrentStateName;
        CurrentStateName = next;
        GTFO.API.EventAPI.GameStateChanged(was, next);
    }
}
