// Stand-in for the game's PlayerInventoryBase, written from ForgeCore's callers.

/// <summary>What a player body holds: the wielded slot and item, and the flashlight.</summary>
public class PlayerInventoryBase : UnityEngine.MonoBehaviour
{
    public PlayerInventoryBase(nint pointer) : base(pointer)
    {
    }

    public PlayerInventoryBase() : base(0)
    {
    }

    public Player.InventorySlot WieldedSlot { get; set; }

    public ItemEquippable WieldedItem { get; set; }

    public bool FlashlightEnabled { get; set; }

    public UnityEngine.Light m_flashlight;

    public void SetFlashlightEnabled(bool enabled, bool sync, bool playSound) => FlashlightEnabled = enabled;

    public void SyncWieldItem(ItemEquippable item)
    {
        WieldedItem = item;
    }

    public void SyncGenericInteract(pGenericInteractAnimation.TypeEnum type)
    {
    }

    public void SyncThrowState(pPlayerThrowStatus.StatusEnum status)
    {
    }

    /// <summary>A class item's synced aim and fire state.</summary>
    public struct pSimpleItemSyncData
    {
        public bool inAimMode;

        public bool inFireMode;
    }

    private bool _wieldedSlotBlocked;

    /// <summary>Whether the wielded slot is blocked from use.</summary>
    public bool WieldedSlotBlocked
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => _wieldedSlotBlocked;
        set => _wieldedSlotBlocked = value;
    }
}
