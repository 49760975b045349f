using System;
using System.Collections.Generic;
using Player;
using RootMotion.FinalIK;
using UnityEngine;

namespace ForgeVisual;

// Takes the FinalIK solvers and the player's sync IK off the joints a held pose covers, and puts them back
// as they were on release: disabled solvers are re-enabled and the sync weights are restored to their targets.
internal sealed class IkPause
{
    /// <summary>
    /// A pause with no solvers and no sync IK: Hold and Release only track the held joints, and
    /// Moves is always false.
    /// </summary>
    internal static readonly IkPause None = new(Array.Empty<Behaviour>(), Array.Empty<bool[]>(), null);

    private readonly Behaviour[] _solvers;
    private readonly bool[][] _moves;
    private readonly bool[] _were;
    private readonly PlayerSyncIK _sync;
    private bool _syncWas, _heldLeft, _heldRight, _heldAim;
    private float _left, _right, _aim, _look;
    private bool _held;
    /// <summary>
    /// Joint rows here are indexed by GripJoint and hold 50 entries, so every covered array passed
    /// in needs at least 50.
    /// </summary>
    private readonly bool[] _holdJoints = new bool[ClipRig.Count];

    private IkPause(Behaviour[] solvers, bool[][] moves, PlayerSyncIK sync)
    {
        _solvers = solvers;
        _moves = moves;
        _were = new bool[solvers.Length];
        _sync = sync;
    }

    // The bones may be null, in which case every solver counts as moving every joint. Otherwise a limb
    // solver's joints are found by matching its bones' transforms against the agent's own.
    internal static IkPause Of(PlayerAgent agent, Transform[] bones)
    {
        var solvers = Solvers(agent);
        var moves = new bool[solvers.Length][];
        for (var s = 0; s < solvers.Length; s++)
        {
            var m = moves[s] = new bool[ClipRig.Count];
            if (bones == null) { Array.Fill(m, true); continue; }
            var limb = solvers[s].TryCast<LimbIK>();
            if (limb != null && limb.solver != null)
            {
                var lb = limb.solver;
                foreach (var bone in new[] { lb.bone1, lb.bone2, lb.bone3 })
                    for (var i = 0; i < ClipRig.Count; i++)
                        if (bone?.transform != null && bones[i] != null && bone.transform.Pointer == bones[i].Pointer)
                            m[i] = true;
                // A limb solver that moves the arm also carries the clavicle above it.
                if (m[(int)GripJoint.LeftHand] || m[(int)GripJoint.LeftElbow] || m[(int)GripJoint.LeftShoulder]) m[(int)GripJoint.LeftClavicle] = true;
                if (m[(int)GripJoint.RightHand] || m[(int)GripJoint.RightElbow] || m[(int)GripJoint.RightShoulder]) m[(int)GripJoint.RightClavicle] = true;
            }
            else
            {
                // Aim and look solvers move the spine; anything else found here moves every joint.
                var t = solvers[s].GetIl2CppType().Name;
                if (t == "AimIK" || t == "LookAtIK")
                    foreach (var j in Spine) m[j] = true;
                else
                    for (var i = 0; i < 50; i++) m[i] = true; // PlayerSyncIK
            }
        }
        var sync = agent.SyncIK;
        // A sync IK that has already been collected counts as absent, so Hold and Release leave
        // its weights alone.
        return new IkPause(solvers, moves, sync != null && !sync.WasCollected ? sync : null);
    }

    internal static Behaviour[] Solvers(PlayerAgent agent)
    {
        var found = new List<Behaviour>();
        var seen = new HashSet<IntPtr>();
        // The agent, its animator body and the sync IK are all searched; a solver found twice is kept once.
        void scan(Component root)
        {
            if (root == null || root.WasCollected) return;
            foreach (var s in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                var t = s.GetIl2CppType();
                // A null namespace is read as empty. Matching goes by the Il2Cpp type name, not by
                // the managed type.
                if ((t.Namespace ?? "").StartsWith("RootMotion.FinalIK", StringComparison.Ordinal)
                    || t.Name == "PlayerSyncIK")
                    if (seen.Add(s.Pointer)) found.Add(s);
            }
        }
        scan(agent);
        scan(agent.AnimatorBody);
        scan(agent.SyncIK);
        return found.ToArray();
    }

    // Holding the same set of joints again changes nothing; a different set releases the old hold first.
    internal void Hold(float[] covered)
    {
        if (_held && SameJoints(covered)) return;
        // The old hold is released first so its disabled solvers read as enabled again. Otherwise
        // _were would record them as already off, and they would never come back.
        Release();
        _held = true;
        for (var i = 0; i < _holdJoints.Length; i++) _holdJoints[i] = covered[i] > 0;
        var headCovered = covered[(int)GripJoint.Head] > 0;
        for (var s = 0; s < _solvers.Length; s++)
        {
            var solver = _solvers[s];
            // Only solvers this hold switches off are re-enabled on Release. A solver the game had
            // already disabled stays disabled.
            _were[s] = false;
            if (solver == null || solver.WasCollected || !solver.enabled) continue;
            // The sync IK comes out only with the head joint; other solvers only where they touch a covered joint.
            if (_sync != null && solver.Pointer == _sync.Pointer ? !headCovered : !Touches(_moves[s], covered))
                continue;
            _were[s] = true;
            solver.enabled = false;
        }
        if (_sync == null || _sync.WasCollected) return;
        // This is false when the sync IK was already off or the head is not covered, so Release
        // never enables a sync IK the game left disabled.
        _syncWas = headCovered && _sync.IsEnabled();
        if (_syncWas) _sync.Disable();
        // These ranges rely on LeftClavicle through LeftHand, and RightClavicle through RightHand,
        // being numbered consecutively in GripJoint.
        _heldLeft  = Any(covered, (int)GripJoint.LeftClavicle, (int)GripJoint.LeftHand);
        _heldRight = Any(covered, (int)GripJoint.RightClavicle, (int)GripJoint.RightHand);
        _heldAim   = Touches(Spine, covered);
        if (_heldLeft)  { _left  = _sync.m_leftArmWeightTarget; _sync.SetLeftArmWeight(0); }
        // The right arm saves the solver's current IK position weight, not a target, and saves 0
        // when there is no right arm solver.
        if (_heldRight) { var solver = _sync.m_rightArmSolver; _right = solver?.IKPositionWeight ?? 0f; _sync.SetRightArmWeight(0); }
        if (_heldAim)   { _aim = _sync.m_aimWeightTarget; _look = _sync.m_lookWeightTarget; _sync.SetAimWeight(0); _sync.SetLookWeight(0); }
    }

    /// <summary>
    /// Only live, enabled solvers count. While a hold is in place, the solvers it paused do not
    /// move their joints.
    /// </summary>
    internal bool Moves(int joint)
    {
        for (var s = 0; s < _solvers.Length; s++)
            if (_moves[s][joint] && _solvers[s] != null && !_solvers[s].WasCollected && _solvers[s].enabled) return true;
        return false;
    }

    private bool SameJoints(float[] covered)
    {
        for (var i = 0; i < _holdJoints.Length; i++) if (_holdJoints[i] != covered[i] > 0) return false;
        return true;
    }

    internal void Release()
    {
        if (!_held) return;
        _held = false;
        for (var s = 0; s < _solvers.Length; s++)
            if (_were[s] && _solvers[s] != null && !_solvers[s].WasCollected) _solvers[s].enabled = true;
        if (_sync == null || _sync.WasCollected) return;
        if (_heldLeft)  _sync.SetLeftArmWeight(_left);
        if (_heldRight) _sync.SetRightArmWeight(_right);
        if (_heldAim)   { _sync.SetAimWeight(_aim); _sync.SetLookWeight(_look); }
        if (_syncWas) _sync.Enable();
        _syncWas = _heldLeft = _heldRight = _heldAim = false;
    }

    private static bool Touches(bool[] moves, float[] covered)
    {
        for (var i = 0; i < moves.Length; i++) if (moves[i] && covered[i] > 0) return true;
        return false;
    }

    private static bool Touches(int[] joints, float[] covered)
    {
        foreach (var j in joints) if (covered[j] > 0) return true;
        return false;
    }

    private static bool Any(float[] covered, int from, int to)
    {
        for (var i = from; i <= to; i++) if (covered[i] > 0) return true;
        return false;
    }

    /// <summary>
    /// Aim and look solvers, and the aim and look weights, are treated as covering exactly these
    /// joints, Reference included.
    /// </summary>
    private static readonly int[] Spine =
    {
        (int)GripJoint.Neck, (int)GripJoint.Spine2, (int)GripJoint.Spine1, (int)GripJoint.Stomach, (int)GripJoint.Reference
    };
}
