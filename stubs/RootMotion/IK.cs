// Stand-in for FinalIK's IK components (RootMotion.FinalIK: IK, LimbIK), written from ForgeCore's callers: each
// frame, after the animation (LateUpdate), an enabled IK component updates its solver.
using UnityEngine;

namespace RootMotion.FinalIK;

public abstract class IK : MonoBehaviour
{
    protected IK(nint pointer) : base(pointer)
    {
    }

    public abstract IKSolver GetIKSolver();

    private void LateUpdate() => GetIKSolver()?.Update();
}

public class LimbIK : IK
{
    public IKSolverLimb solver = new();

    public LimbIK(nint pointer) : base(pointer)
    {
    }

    public override IKSolver GetIKSolver() => solver;
}
