// Stand-in for the game's GameStateManager, written from ForgeCore's callers.
/// <summary>The game's state machine.</summary>
public class GameStateManager : Il2CppSystem.Object
{
    public GameStateManager(nint pointer) : base(pointer) { }
    public GameStateManager() : base(0) { }

    public static eGameStateName CurrentStateName;

    public static bool IsReady;

    public static bool EveryoneReady;

    public static bool IsEveryoneReady(bool includeBots) => EveryoneReady;
}
