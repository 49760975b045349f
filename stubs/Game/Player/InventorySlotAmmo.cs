// Stand-in for the game's InventorySlotAmmo, written from ForgeCore's callers.

namespace Player;

/// <summary>One slot's ammunition reserve.</summary>
public class InventorySlotAmmo : Il2CppSystem.Object
{
    public InventorySlotAmmo(nint pointer) : base(pointer)
    {
    }

    public InventorySlotAmmo() : base(0)
    {
    }

    public float AmmoInPack { get; set; }

    public float AmmoMaxCap { get; set; }

    public float CostOfBullet { get; set; } = 1f;

    /// <summary>Whole rounds in the pack: the ammo over the cost of a round.</summary>
    public int BulletsInPack => CostOfBullet > 0f ? (int)(AmmoInPack / CostOfBullet) : 0;
    /// <summary>The pack as a share of what it holds at most.</summary>
    public float BulletsRelInPack => AmmoMaxCap > 0f ? AmmoInPack / AmmoMaxCap : 0f;
}
