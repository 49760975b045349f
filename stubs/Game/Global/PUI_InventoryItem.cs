// Stand-in for the game's PUI_InventoryItem (one row of the weapon list), written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class PUI_InventoryItem : MonoBehaviour
{
    public PUI_InventoryItem(nint pointer) : base(pointer) { }
    public PUI_InventoryItem() : base(0) { }

    public TextMeshPro m_selected_detailedName;
    public TextMeshPro m_selected_archetypeName;
    public TextMeshPro m_slim_archetypeName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(eInventoryItemStatus status)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetIcon(Sprite icon)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAmmoUpdated(float ammoRel)
    {
    }
}
