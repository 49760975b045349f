// Stand-in for the game's PlayerBackpack, written from ForgeCore's callers.

namespace Player;

/// <summary>A player's backpack: one item per slot, and the ammunition storage.</summary>
public class PlayerBackpack : Il2CppSystem.Object
{
    public PlayerBackpack(nint pointer) : base(pointer)
    {
    }

    public PlayerBackpack() : base(0)
    {
    }

    public SNetwork.SNet_Player Owner { get; set; }

    /// <summary>Indexed by InventorySlot.</summary>
    public BackpackItem[] Slots { get; set; } = new BackpackItem[9];

    public PlayerAmmoStorage AmmoStorage { get; set; }

    public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem item)
    {
        item = (int)slot < Slots.Length ? Slots[(int)slot] : null;
        return item != null;
    }

    public bool IsDeployed(InventorySlot slot) => TryGetBackpackItem(slot, out var item) && item.IsDeployed;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetDeployed(InventorySlot slot, bool mode)
    {
        if (TryGetBackpackItem(slot, out var item)) item.IsDeployed = mode;
    }

    public void UpdateItemStatus(InventorySlot slot, eInventoryItemStatus status)
    {
        if (TryGetBackpackItem(slot, out var item)) item.Status = status;
    }
}
