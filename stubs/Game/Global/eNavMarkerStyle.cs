// Stand-in for the game's eNavMarkerStyle, written from ForgeCore's callers (they name styles by value).
public enum eNavMarkerStyle
{
    PlayerPingLookat = 0,
}
