// Stand-in for the game's eGameEvent, written from ForgeCore's callers.
namespace GameEvent;

/// <summary>The kind of a game event.</summary>
public enum eGameEvent
{
}
