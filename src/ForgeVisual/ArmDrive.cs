using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForgeVisual;

/// <summary>
/// A player arm bound to bones of its own, posed on top of what the game's animation wrote.
///
/// The bones are read off the body's own animator, so no transform path is copied out of the asset and a body whose rig lacks a bone is reported as one rather than thrown at.
///
/// Twist copies are adopted rather than authored: the forearm and the upper arm each take whatever children they already hold along their length, sorted nearest first.
/// </summary>
public sealed class ArmDrive
{
    /// <summary>
    /// _setCount and _sizeCount count joints asked for. _drivenCount and _sizedCount count bones
    /// currently written. Apply runs while either is non-zero, so a let-go bone still gets
    /// restored.
    /// </summary>
    private int _drivenCount, _setCount, _sizedCount, _sizeCount;

    // Indexed by ArmJoint.Index.
    private readonly Transform[] _bones = new Transform[ArmJoint.Count];
    /// <summary>
    /// _from is the game's rotation the turn was laid on. _written is what was last written, used
    /// to tell whether the game has written the bone since.
    /// </summary>
    private readonly Quaternion[] _turn = new Quaternion[ArmJoint.Count], _from = new Quaternion[ArmJoint.Count], _written = new Quaternion[ArmJoint.Count];
    private readonly Vector3[] _move = new Vector3[ArmJoint.Count], _fromAt = new Vector3[ArmJoint.Count], _writtenAt = new Vector3[ArmJoint.Count];
    private readonly float[] _weight = new float[ArmJoint.Count];
    private readonly bool[] _driven = new bool[ArmJoint.Count], _moved = new bool[ArmJoint.Count];

    // The same, for the size.
    private readonly float[] _size = new float[ArmJoint.Count];
    private readonly Vector3[] _fromSize = new Vector3[ArmJoint.Count], _writtenSize = new Vector3[ArmJoint.Count];
    private readonly bool[] _sized = new bool[ArmJoint.Count];

    private ArmDrive()
    {
    }

    /// <summary>
    /// Binds the arm on the body's animator, or returns null with why not when it has no bone of this arm.
    /// </summary>
    public static ArmDrive? Bind(Animator body, bool right, out string? refusal)
    {
        if (body == null || body.WasCollected)
            throw new ArgumentNullException(nameof(body));
        refusal = null;
        if (!body.isHuman)
        {
            refusal = "the body is not humanoid";
            return null;
        }
        ArmDrive arm = new();
        Transform? upper = body.GetBoneTransform(right ? HumanBodyBones.RightUpperArm : HumanBodyBones.LeftUpperArm);
        Transform? forearm = body.GetBoneTransform(right ? HumanBodyBones.RightLowerArm : HumanBodyBones.LeftLowerArm);
        Transform? hand = body.GetBoneTransform(right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
        if (upper == null || forearm == null || hand == null)
        {
            refusal = "the body has no " + (right ? "right" : "left") + " upper arm, forearm or hand bone";
            return null;
        }
        (arm._bones[ArmJoint.UpperArm.Index], arm._bones[ArmJoint.Forearm.Index], arm._bones[ArmJoint.Hand.Index]) = (upper, forearm, hand);

        // The rest is each finger for the hand on this side, from the thumb, joint 0 first.
        int first = right ? (int)HumanBodyBones.RightThumbProximal : (int)HumanBodyBones.LeftThumbProximal;
        // HumanBodyBones lists each hand's fifteen finger bones in a row from the thumb's
        // proximal, which matches Finger's layout.
        for (int i = 0; i < 15; i++)
            arm._bones[ArmJoint.FirstFinger + i] = body.GetBoneTransform((HumanBodyBones)(first + i));

        // The twist copies are the children found along each of the upper arm and the forearm.
        arm.UpperArmTwists = Twists(upper, forearm, arm._bones, ArmJoint.FirstUpperTwist);
        arm.ForearmTwists = Twists(forearm, hand, arm._bones, ArmJoint.FirstForearmTwist);
        return arm;
    }

    /// <summary>
    /// The children of the bone, other than the one it leads to, that stand along it, sorted nearest the parent first and at most MaxTwists of them.
    /// </summary>
    private static int Twists(Transform bone, Transform next, Transform[] bones, int first)
    {
        Vector3 aim = next.localPosition;
        float length = aim.magnitude;
        // A bone of no length has no line to measure along.
        if (length < 1e-5f)
            return 0;
        int found = 0;
        Span<float> measures = stackalloc float[ArmJoint.MaxTwists];
        for (int i = 0; i < bone.childCount; i++)
        {
            Transform child = bone.GetChild(i);
            if (child.Pointer == next.Pointer)
                continue;
            Vector3 at = child.localPosition;
            // The distance along the bone, measured by projecting the child onto the bone's axis.
            float measure = Vector3.Dot(at, aim) / length;

            // A child near either end of the bone or off its line is left out.
            if (measure < 0.02f * length || measure > 0.98f * length || (at - aim * (measure / length)).magnitude > 0.02f * length)
                continue;
            int rank = found;
            // Insertion sort: rank is where this child falls among those kept.
            while (rank > 0 && measures[rank - 1] > measure)
                rank--;
            // Farther out than four kept children, so it is dropped.
            if (rank >= ArmJoint.MaxTwists)
                continue;
            // Shifts the farther ones out by one slot. When four are kept, the farthest falls off.
            for (int slid = Math.Min(found, ArmJoint.MaxTwists - 1); slid > rank; slid--)
                (measures[slid], bones[first + slid]) = (measures[slid - 1], bones[first + slid - 1]);
            (measures[rank], bones[first + rank]) = (measure, child);
            if (found < ArmJoint.MaxTwists)
                found++;
        }
        return found;
    }

    /// <summary>
    /// How many twist copies the forearm carries.
    /// </summary>
    public int ForearmTwists { get; private set; }

    /// <summary>
    /// How many twist copies the upper arm carries.
    /// </summary>
    public int UpperArmTwists { get; private set; }

    /// <summary>
    /// The bone a joint is.
    /// </summary>
    public Transform Bone(ArmJoint joint) => _bones[joint.Index];

    /// <summary>
    /// True when the arm holds a pose or a size on any joint.
    /// </summary>
    public bool Driven => _drivenCount > 0 || _sizedCount > 0;

    /// <summary>
    /// Holds a joint on a local turn applied to the rotation the game gave it, and on an offset of its position, both scaled by the weight.
    ///
    /// A joint not set since the arm was cleared is the game's.
    /// </summary>
    public void Set(ArmJoint joint, Quaternion turn, Vector3 move = default, float weight = 1f)
    {
        int i = joint.Index;
        // A weight is kept only if it changes something. A turn with zero x, y and z is identity
        // and counts as none.
        bool was = _weight[i] > 0, now = weight > 0 && (move.x != 0 || move.y != 0 || move.z != 0 || turn.x != 0 || turn.y != 0 || turn.z != 0);
        (_turn[i], _move[i], _weight[i]) = (turn, move, now ? Math.Min(weight, 1) : 0);
        if (was != now)
            _setCount += now ? 1 : -1;
    }

    /// <summary>
    /// Holds a joint at a multiple of the size the game gave it: two doubles it, 0.5 holds half, and 1 gives it back to the game.
    /// </summary>
    public void Size(ArmJoint joint, float size)
    {
        if (!(size > 0))
            throw new ArgumentOutOfRangeException(nameof(size), "a joint's size is above 0");
        int i = joint.Index;
        bool was = _size[i] != 0;
        // A size of 1 is stored as 0, so it counts the same as never sized.
        _size[i] = size == 1 ? 0 : size;
        if (was != (_size[i] != 0))
            _sizeCount += was ? -1 : 1;
    }

    /// <summary>
    /// Lets a joint go back to the pose the game wrote it.
    /// </summary>
    public void Clear(ArmJoint joint)
    {
        Set(joint, Unturned, default, 0);
        Size(joint, 1);
    }

    /// <summary>
    /// Lets the whole arm go.
    /// </summary>
    public void Clear()
    {
        Array.Clear(_weight);
        Array.Clear(_size);
        // The bone counts stay, so the next Apply still visits and restores bones that were
        // written.
        _setCount = _sizeCount = 0;
    }

    /// <summary>
    /// Poses the arm on top of what the game wrote this frame.
    /// </summary>
    public void Apply()
    {
        if (_setCount != 0 || _drivenCount != 0)
            for (int i = 0; i < ArmJoint.Count; i++)
                One(i);
        if (_sizeCount != 0 || _sizedCount != 0)
            for (int i = 0; i < ArmJoint.Count; i++)
                Sized(i);
    }

    // A bone that is not being sized is never touched, and one that stops is given back the scale it had before.
    private void Sized(int i)
    {
        bool none = _size[i] == 0;
        if (!_sized[i] & none)
            return;
        Transform? bone = _bones[i];
        if (bone == null || bone.WasCollected)
            return;
        Vector3 written = bone.localScale;
        // Matches only if the bone still carries our last write, meaning the game did not rescale
        // it since.
        bool same = _sized[i] && written == _writtenSize[i];
        if (none)
        {
            // Restores only our own write. A scale the game wrote since is left alone.
            if (same)
                bone.localScale = _fromSize[i];
            _sized[i] = false;
            _sizedCount--;
            return;
        }
        if (!same)
            _fromSize[i] = written;
        // Scaled from the base each frame, not compounded. For example, a base of (1, 1, 1) at
        // size 2 gives (2, 2, 2) every frame.
        _writtenSize[i] = _fromSize[i] * _size[i];
        bone.localScale = _writtenSize[i];
        if (!_sized[i])
        {
            _sized[i] = true;
            _sizedCount++;
        }
    }

    private void One(int i)
    {
        bool none = _weight[i] <= 0;
        if (!_driven[i] & none)
            return;
        Transform? bone = _bones[i];
        if (bone == null || bone.WasCollected)
            return;

        bool move = _weight[i] > 0 && (_move[i].x != 0 || _move[i].y != 0 || _move[i].z != 0);
        Quaternion rotation = bone.localRotation;
        // The position is read only when it is moved now or was moved before.
        Vector3 at = move || _moved[i] ? bone.localPosition : default;
        // held means the game did not write the bone this frame, so the old base is reused rather
        // than the turn being stacked on itself.
        bool held = _driven[i] && rotation == _written[i] && (!_moved[i] || at == _writtenAt[i]);
        if (none)
        {
            if (rotation == _written[i])
                bone.localRotation = _from[i];
            if (_moved[i] && at == _writtenAt[i])
                bone.localPosition = _fromAt[i];
            (_driven[i], _moved[i]) = (false, false);
            _drivenCount--;
            return;
        }
        if (!held)
        {
            // The game wrote a new rotation, so it becomes the base.
            _from[i] = rotation;
            if (!_moved[i])
                _fromAt[i] = at;
        }

        // A partial weight slerps the turn from none.
        float weight = _weight[i];
        // For example, a weight of 0.5 applies half the turn's angle.
        _written[i] = _from[i] * (weight >= 1 ? _turn[i] : Quaternion.Slerp(Unturned, _turn[i], weight));
        bone.localRotation = _written[i];
        if (move)
        {
            if (!_moved[i])
            {
                _fromAt[i] = at;
                _moved[i] = true;
            }
            _writtenAt[i] = _fromAt[i] + _move[i] * weight;
            bone.localPosition = _writtenAt[i];
        }
        else if (_moved[i])
        {
            // The move was dropped, so the position goes back to its base.
            bone.localPosition = _fromAt[i];
            _moved[i] = false;
        }
        if (!_driven[i])
        {
            _driven[i] = true;
            _drivenCount++;
        }
    }

    /// <summary>
    /// The identity rotation: holding it is holding the game's pose.
    /// </summary>
    private static readonly Quaternion Unturned = new(0, 0, 0, 1);
}
