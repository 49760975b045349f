// Stand-in for the game's eDimensionIndex, written from ForgeCore's callers: the other dimensions are numbered
// 1 to 20, and the code reaches them by number.

public enum eDimensionIndex
{
    Reality = 0,
}
