// Stand-in for the game's PlayerSyncIK, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Player;

/// <summary>Solves a synced player's IK.</summary>
public class PlayerSyncIK : UnityEngine.MonoBehaviour
{
    public PlayerSyncIK(nint pointer) : base(pointer) { }
    public PlayerSyncIK() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateIK()
    {
    }

    /// <summary>The left arm's limb solver.</summary>
    public RootMotion.FinalIK.IKSolverLimb m_leftArmSolver;

    public void SetLeftArmTarget(UnityEngine.Transform target) => m_leftArmSolver.target = target;

    /// <summary>The right arm's limb solver.</summary>
    public RootMotion.FinalIK.IKSolverLimb m_rightArmSolver;

    /// <summary>The weights the arms, the aim and the look are blending to.</summary>
    public float m_leftArmWeightTarget = 1f;
    public float m_aimWeightTarget = 1f;
    public float m_lookWeightTarget = 1f;

    public void SetLeftArmWeight(float weight) => m_leftArmWeightTarget = weight;

    public void SetRightArmWeight(float weight)
    {
        if (m_rightArmSolver != null) m_rightArmSolver.IKPositionWeight = weight;
    }

    public void SetAimWeight(float weight) => m_aimWeightTarget = weight;

    public void SetLookWeight(float weight) => m_lookWeightTarget = weight;

    /// <summary>Whether it solves at all.</summary>
    public bool IsEnabled() => enabled;

    public void Enable() => enabled = true;

    public void Disable() => enabled = false;
}
