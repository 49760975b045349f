// Stand-in for the game's eInventoryItemStatus, written from ForgeCore's callers.

public enum eInventoryItemStatus
{
}
