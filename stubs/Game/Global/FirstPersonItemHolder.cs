// Stand-in for the game's FirstPersonItemHolder, written from ForgeCore's callers.
using UnityEngine;

/// <summary>The first-person item: its cameras and whether the gun is lowered.</summary>
public class FirstPersonItemHolder : MonoBehaviour
{
    public FirstPersonItemHolder(nint pointer) : base(pointer)
    {
    }

    public FirstPersonItemHolder() : base(0)
    {
    }

    public Camera m_LookCamera;

    public Camera m_ItemLayerCamera;

    public bool ItemRelaxedTrigger { get; set; }

    public FirstPersonItem.FPIS_Base CurrentItemState { get; set; }

    public void DontRelax() => ItemRelaxedTrigger = false;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
    }

    /// <summary>The first-person arms.</summary>
    public Player.PlayerFPSBody FPSArms;

    /// <summary>The item in hand, and the settings it is posed by.</summary>
    public ItemEquippable WieldedItem { get; set; }
    public GameData.ItemFPSSettingsDataBlock ItemFPSSettings;

    /// <summary>Where the item stands (hip, aim ...), and whether aiming is asked.</summary>
    public FPItemStateName m_currentState;
    public bool ItemAimTrigger;
}
