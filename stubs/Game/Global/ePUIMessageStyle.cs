// Stand-in for the game's ePUIMessageStyle, written from ForgeCore's callers.
public enum ePUIMessageStyle
{
    Default,
    Message,
    Scan,
    Warning,
    ScanAlarm,
}
