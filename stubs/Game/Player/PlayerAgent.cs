// Stand-in for the game's PlayerAgent, written from ForgeCore's callers.
using Agents;
using UnityEngine;

namespace Player;

/// <summary>A player's body in the level, owned here or replicated.</summary>
public class PlayerAgent : Agent
{
    public PlayerAgent(nint pointer) : base(pointer)
    {
    }

    public PlayerAgent() : base(0)
    {
    }

    public SNetwork.SNet_Player Owner { get; set; }

    public int PlayerSlotIndex { get; set; }

    public bool IsLocallyOwned { get; set; }

    public PlayerLocomotion Locomotion { get; set; }

    public PlayerSync Sync { get; set; }

    public PlayerInventoryBase Inventory { get; set; }

    public FPSCamera FPSCamera { get; set; }

    public FirstPersonItemHolder FPItemHolder { get; set; }

    public Animator AnimatorBody { get; set; }

    public PlayerSyncIK SyncIK { get; set; }

    public PlayerSyncModelData PlayerSyncModel { get; set; }

    public PlayerVoice Voice { get; set; }

    public GameData.PlayerDataBlock PlayerData { get; set; }

    public Dam_PlayerDamageBase Damage { get; set; }

    public float moveSpeedMult = 1f;

    public Il2CppSystem.Collections.Generic.HashSet<PlayerLocomotion.PLOC_State> m_warpableStates;

    /// <summary>Moves the body straight to the position.</summary>
    public void TeleportTo(Vector3 position) => Position = position;

    /// <summary>Asks for a synced warp; the stand-in moves the body and its dimension at once.</summary>
    public void RequestWarpToSync(eDimensionIndex dimensionIndex, Vector3 position, Vector3 lookDir, WarpOptions options)
    {
        DimensionIndex = dimensionIndex;
        Position = position;
    }

    [System.Flags]
    public enum WarpOptions
    {
        None = 0,
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void GiveHealth(PlayerAgent sourcePlayer, float amountRel)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void GiveAmmoRel(PlayerAgent sourcePlayer, float ammoStandardRel, float ammoSpecialRel, float ammoClassRel)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void GiveDisinfection(PlayerAgent sourcePlayer, float amountRel)
    {
    }

    public string PlayerName { get; set; } = "";
}
