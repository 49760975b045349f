// Stand-in for the game's PLOC_Base, written from ForgeCore's callers.
using UnityEngine;

/// <summary>A player movement state: it turns input into velocity.</summary>
public class PLOC_Base : Il2CppSystem.Object
{
    public PLOC_Base(nint pointer) : base(pointer)
    {
    }

    public PLOC_Base() : base(0)
    {
    }

    public Player.PlayerAgent m_owner;

    /// <summary>The input direction, as the test sets it.</summary>
    public Vector3 InputVelocity;

    /// <summary>The walk velocity from input, scaled by the owner's move-speed multiplier.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Vector3 GetHorizontalVelocityFromInput(float speed)
        => InputVelocity * (speed * (m_owner != null ? m_owner.moveSpeedMult : 1f));

    /// <summary>Rises or falls in the air, rising no faster than the owner's data allows.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateVerticalVelocityInAir()
    {
        var locomotion = m_owner?.Locomotion;
        var data = m_owner?.PlayerData;
        if (locomotion == null || data == null) return;
        var velocity = locomotion.VerticalVelocity;
        velocity.y = Mathf.Min(velocity.y, data.jumpVerticalVelocityMax);
        locomotion.VerticalVelocity = velocity;
    }
}
