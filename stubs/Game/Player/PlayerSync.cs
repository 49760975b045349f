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

    public InventorySlot WieldedSlotWanted { get; set; }

    public void WantsToWieldSlot(InventorySlot slot, bool broadcastOnly) => WieldedSlotWanted = slot;

    public void IncomingClimbLadder(pPlayerClimbLadder data)
    {
    }
}
