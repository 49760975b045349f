// Stand-in for the game's eGameEventChatLogType, written from ForgeCore's callers.
/// <summary>The kind of an event log line.</summary>
public enum eGameEventChatLogType
{
}
