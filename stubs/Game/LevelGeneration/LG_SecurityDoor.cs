// Stand-in for the game's LG_SecurityDoor, written from ForgeCore's callers.

namespace LevelGeneration;

/// <summary>A security door: a synced status change stores the state.</summary>
public class LG_SecurityDoor : UnityEngine.MonoBehaviour
{
    public LG_SecurityDoor(nint pointer) : base(pointer)
    {
    }

    public LG_SecurityDoor() : base(0)
    {
    }

    public pDoorState State;

    public void OnSyncDoorStatusChange(pDoorState state, bool isRecall) => State = state;
}
