// Stand-in for FinalIK's solvers (RootMotion.FinalIK: IKSolver with its Point and Bone, IKSolverTrigonometric,
// IKSolverLimb), written from ForgeCore's callers: plain fields. The stand-in solves nothing; an update marks the
// solver initiated and calls OnPostUpdate, as FinalIK does after it solves.
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace RootMotion.FinalIK;

public class IKSolver : Il2CppSystem.Object
{
    public float IKPositionWeight = 1f;
    public bool initiated;
    public Transform root;
    public UpdateDelegate OnPostUpdate;

    public IKSolver(nint pointer) : base(pointer)
    {
    }

    public IKSolver() : base(0)
    {
    }

    public float GetIKPositionWeight() => IKPositionWeight;

    public Transform GetRoot() => root;

    /// <summary>
    /// The base solver gives an empty array here, unlike FinalIK, where GetPoints is abstract and
    /// every solver lists its own points.
    /// </summary>
    public virtual Il2CppReferenceArray<Point> GetPoints() => new(0);

    public void Update()
    {
        initiated = true;
        OnPostUpdate?.Invoke();
    }

    public class Point : Il2CppSystem.Object
    {
        public Transform transform;

        public Point(nint pointer) : base(pointer)
        {
        }

        public Point() : base(0)
        {
        }
    }

    public class Bone : Point
    {
        public Bone(nint pointer) : base(pointer)
        {
        }

        public Bone() : base(0)
        {
        }
    }

    public class UpdateDelegate : Il2CppSystem.MulticastDelegate
    {
        public UpdateDelegate(nint pointer) : base(pointer)
        {
        }

        public void Invoke() => DynamicInvoke();

        public static implicit operator UpdateDelegate(System.Action managed) =>
            managed == null ? null : DelegateSupport.ConvertDelegate<UpdateDelegate>(managed);
    }
}

public class IKSolverTrigonometric : IKSolver
{
    public Transform target;

    public TrigonometricBone bone1 = new();
    public TrigonometricBone bone2 = new();
    public TrigonometricBone bone3 = new();

    public IKSolverTrigonometric(nint pointer) : base(pointer)
    {
    }

    public IKSolverTrigonometric() : base(0)
    {
    }

    public override Il2CppReferenceArray<Point> GetPoints() => new(new Point[] { bone1, bone2, bone3 });

    public class TrigonometricBone : Bone
    {
        public TrigonometricBone(nint pointer) : base(pointer)
        {
        }

        public TrigonometricBone() : base(0)
        {
        }
    }
}

public class IKSolverLimb : IKSolverTrigonometric
{
    public IKSolverLimb(nint pointer) : base(pointer)
    {
    }

    public IKSolverLimb() : base(0)
    {
    }
}
