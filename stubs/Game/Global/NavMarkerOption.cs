// Stand-in for the game's NavMarkerOption flags, written from ForgeCore's callers (they name them by value).
[System.Flags]
public enum NavMarkerOption
{
    None = 0,
}
