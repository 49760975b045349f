// Stand-in for the game's ExpeditionLayerMask, written from ForgeCore's callers.

namespace DropServer;

[System.Flags]
public enum ExpeditionLayerMask
{
    Main = 1,
    Secondary = 2,
    Third = 4,
}
