// Stand-in for the game's PlayerLocomotion, written from ForgeCore's callers.
using UnityEngine;

namespace Player;

/// <summary>A player body's movement state machine.</summary>
public class PlayerLocomotion : MonoBehaviour
{
    public PlayerLocomotion(nint pointer) : base(pointer)
    {
    }

    public PlayerLocomotion() : base(0)
    {
    }

    public PLOC_State m_currentStateEnum;

    public Vector3 VerticalVelocity { get; set; }

    public float Crouch { get; set; }

    /// <summary>
    /// In this stub, changing state only records the new state: wasWarpedIntoState is ignored and
    /// no state's own logic runs.
    /// </summary>
    public void ChangeState(PLOC_State state, bool wasWarpedIntoState)
    {
        m_currentStateEnum = state;
    }

    public void SyncedSetPosition(Vector3 position) => transform.position = position;

    public void SyncedSetRotation(Quaternion rotation) => transform.rotation = rotation;

    public void UpdateLookDirAimSync(bool instant)
    {
    }

    public void UpdateFullBodyAnimValue(float forward, float right)
    {
    }

    public void SetCrouch(float crouch) => Crouch = crouch;

    /// <summary>Moves a replicated body along its synced movement (patched by the puppets).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateMovementFromSync()
    {
    }

    public enum PLOC_State
    {
        Stand, Crouch, Run, Jump, Fall, Land, Stunned, Downed, ClimbLadder, OnTerminal, Melee, Empty,
        GrabbedByTrap, GrabbedByTank, Testing, InElevator, GrabbedByPouncer, StandStill, Sleeping, CourierClimbLadderFly
    }
}
