// Stand-in for the game's PlayerGuiLayer (the in-level HUD layer), written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerGuiLayer : MonoBehaviour
{
    public PlayerGuiLayer(nint pointer) : base(pointer) { }
    public PlayerGuiLayer() : base(0) { }

    public PUI_Inventory Inventory;
    public PUI_LocalPlayerStatus m_playerStatus;
    public PUI_GameEventLog m_gameEventLog;
    public PUI_GameObjectives m_wardenObjective;
    public PUI_WardenIntel m_wardenIntel;
    public PUI_PickupLog m_pickupLog;
    public PUI_Subtitles m_subtitles;

    /// <summary>The layer's root object.</summary>
    public Transform Root => transform;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealth(float health, bool meleeBuffActive)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLevelCleanup()
    {
    }

    /// <summary>The layer's kept teammate status item, the template its teammates' items are copied from.</summary>
    public static PUI_TeammateStatusItem s_teammate;
}
