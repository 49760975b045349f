// Stand-in for the game's eGameStateName, written from ForgeCore's callers.
/// <summary>A state of the game.</summary>
public enum eGameStateName
{
    NoLobby,
    Lobby,
    OptionsMenu,
    StopElevatorRide,
    InLevel,
    OutLevel,
    Generation,
}
