// Stand-in for the game's PlayerSync, written from ForgeCore's callers.

namespace Player;

/// <summary>A player body's replication.</summary>
public class PlayerSync : UnityEngine.MonoBehaviour
{
    public PlayerSync(nint pointer) : base(pointer)
    {
    }

    public PlayerSync() : base(0)
    {
    }

    public pPlayerLocomotionData m_locomotionData;

    public void WantsToWieldSlot(InventorySlot slot, bool broadcastOnly)
    {
    }

    public void IncomingClimbLadder(pPlayerClimbLadder data)
    {
    }
}
