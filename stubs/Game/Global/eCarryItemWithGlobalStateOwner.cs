// Stand-in for the game's eCarryItemWithGlobalStateOwner, written from ForgeCore's callers.

public enum eCarryItemWithGlobalStateOwner : byte
{
}
