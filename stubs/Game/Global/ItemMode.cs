// Stand-in for the game's ItemMode, written from ForgeCore's callers.

public enum ItemMode
{
    Instance,
    Pickup,
}
