// Stand-in for the game's PLOC_Jump, written from ForgeCore's callers.

/// <summary>The jump state: entering it starts the jump at the owner's initial jump speed.</summary>
public class PLOC_Jump : PLOC_Base
{
    public PLOC_Jump(nint pointer) : base(pointer)
    {
    }

    public PLOC_Jump() : base(0)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Enter()
    {
        var locomotion = m_owner?.Locomotion;
        var data = m_owner?.PlayerData;
        if (locomotion == null || data == null) return;
        var velocity = locomotion.VerticalVelocity;
        velocity.y = data.jumpVelInitial;
        locomotion.VerticalVelocity = velocity;
    }
}
