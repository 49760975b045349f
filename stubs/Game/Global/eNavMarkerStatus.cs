// Stand-in for the game's eNavMarkerStatus, written from ForgeCore's callers.
public enum eNavMarkerStatus
{
    Visible,
    Hidden,
}
