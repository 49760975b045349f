// Stand-in for the game's AmmoType, written from ForgeCore's callers.

namespace Player;

public enum AmmoType
{
    Standard,
    Special,
    Class,
    CurrentConsumable,
}
