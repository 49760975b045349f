// Stand-in for the game's pCarryItemWithGlobalState, written from ForgeCore's callers.

public struct pCarryItemWithGlobalState
{
    public byte status;

    public eCarryItemWithGlobalStateOwner owner;

    public UnityEngine.Vector3 staticPosition;
}
