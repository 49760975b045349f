// Stand-in for the game-API library's LevelAPI (GTFO.API), written from ForgeCore's callers: the level's build and
// cleanup events, with raisers for the start and the tests (where the game's level would raise them).
namespace GTFO.API;

public static class LevelAPI
{
    public static event Action OnBuildStart;

    public static event Action OnBuildDone;

    public static event Action OnLevelCleanup;

    public static void BuildStart() => OnBuildStart?.Invoke();

    public static void BuildDone() => OnBuildDone?.Invoke();

    public static void LevelCleanup() => OnLevelCleanup?.Invoke();
}
