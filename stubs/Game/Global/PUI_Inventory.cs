// Stand-in for the game's PUI_Inventory (the in-level weapon list HUD), written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using Player;
using UnityEngine;

/// <summary>The weapon list: a row per slot, which the game rewrites through the calls below.</summary>
public class PUI_Inventory : MonoBehaviour
{
    public PUI_Inventory(nint pointer) : base(pointer) { }
    public PUI_Inventory() : base(0) { }

    public Il2CppSystem.Collections.Generic.Dictionary<InventorySlot, PUI_InventoryItem> m_inventorySlots = new();

    /// <summary>The slots in the order the list shows them; null until the list's layout is built.</summary>
    public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<InventorySlot> m_slotGUIOrder;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAllSlots()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInfoForItem(BackpackItem bpItem)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAmmoForItem(BackpackItem bpItem)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSlotAmmo(InventorySlot slot, int clipAbs, int inPackAbs, float inPackRel)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMeleeStamina(float stamina)
    {
    }
}
