// Stand-in for the game-API library's EventAPI (GTFO.API), written from ForgeCore's callers: the game's state changes
// and checkpoints, with raisers for the start and the tests.
namespace GTFO.API;

public static class EventAPI
{
    /// <summary>The game state went from the first to the second.</summary>
    public static event Action<eGameStateName, eGameStateName> OnGameStateChanged;

    public static event Action OnCheckpointReached;

    public static event Action OnCheckpointReloaded;

    public static void GameStateChanged(eGameStateName previous, eGameStateName next) =>
        OnGameStateChanged?.Invoke(previous, next);

    public static void CheckpointReached() => OnCheckpointReached?.Invoke();

    public static void CheckpointReloaded() => OnCheckpointReloaded?.Invoke();
}
