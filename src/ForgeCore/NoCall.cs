namespace ForgeCore;

/// <summary>
/// The call of a game method that has nothing to pass: no instance and no arguments, as with the level cleanup
/// (<see cref="GameHooks.LevelCleanup"/>). Every value is the same.
/// </summary>
public readonly struct NoCall
{
}
