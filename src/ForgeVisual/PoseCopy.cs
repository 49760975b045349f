using System;
using System.Collections.Generic;
using UnityEngine;
using RootMotion.FinalIK;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

using NumericsQuaternion = System.Numerics.Quaternion;
using NumericsVector3 = System.Numerics.Vector3;
using ForgeCore;

namespace ForgeVisual;

// A model that follows a body's bones: each of its bones turns as the body's does, its limbs are
// bent to reach where the body's ends are, and the items the body carries are moved onto it.
public sealed partial class PoseCopy
{
    private readonly UnityEngine.Animator _animator;
    private readonly AnimatorCullingMode _culling;
    private readonly Transform _body;
    private readonly Transform[] _source;            // parallel to target.Links
    private readonly PoseTarget _target;
    private readonly NumericsVector3 _rootRest;      // the root bone's rest position in the target's local space
    private readonly float _ratio;                   // the body's height over that rest height
    private readonly PoseReach[] _reach;             // the limbs the body's ends stretch, in order
    private readonly float[] _limb;                  // each limb's scale
    private readonly int[] _active;                  // the links the body's own bones drive
    private readonly UnityEngine.Quaternion[] _turned; // every bone's new rotation, in link order
    private int _holding;                            // the limb whose far bone the body's hand socket is under
    private int _other;                              // the body's other hand's limb, or -1
    private IKSolver _otherSolver;                   // the IK driving the body's other hand, or null
    private readonly static Player.InventorySlot[] Kinds = (Player.InventorySlot[])Enum.GetValues(typeof(Player.InventorySlot));
    private readonly static List<PoseCopy> Carried = new();
    private readonly static List<PoseCopy> Following = new(); // the copies that follow, each solved right after its body's IK
    private bool _moved;                             // whether Carry has parked the socket where the body holds
    private Vector3 _socketPosition;                 // its own place under its parent, put back when the body lets go
    private Quaternion _socketRotation;
    private Player.PlayerAgent _agent;               // as found by FindHeld
    private readonly List<Transform> _read = new();  // scratch, for ReadSlots
    private readonly List<nint> _readAt = new();
    private nint _socketAt;                          // the hand socket's pointer, where the socket is
    private nint[] _slotAt = Array.Empty<nint>();    // the pointers, per slot, of the put-away items' parents
    private int[] _slotLink = Array.Empty<int>();    // the body's source bone each slot hangs under, or -1 where it hangs under none the copy drives
    private Vector3[] _slotPosition = Array.Empty<Vector3>(); // each slot's own place, put back when the body lets go
    private Quaternion[] _slotRotation = Array.Empty<Quaternion>();
    private bool _slotsMoved;                        // whether CarrySlots has parked the items where the body holds
    private float _nextSlots;                        // the unscaled time the items are looked for next
    private string _label;                           // the content naming lines, for what is not found until the body is out
    private HeldMirror _held;                        // the model's carried item, on a body with a socket, else null
    private float _nextHeld;                         // the unscaled time it is checked next
    private const float HeldCheck = 0.25f;           // how often it is checked, for one taken up or put down then
    private readonly nint _animatorAt;
    private readonly nint _bodyAt;
    private readonly nint _rootAt;
    private readonly nint[] _sourceAt;
    private readonly nint[] _boneAt;
    private readonly NumericsQuaternion[] _correctionN;
    private readonly bool _bySight;                  // whether the body's animator runs only while the model is seen
    private readonly FingerSkin.Hand _fitLeft;
    private readonly FingerSkin.Hand _fitRight;
    private const float SlotCheck = 1f;
    private bool _following;
    private IK[] _solvers = Array.Empty<IK>();
    private IKSolver.UpdateDelegate _solved;

    public float Scale { get; } // this model's height over the body's
    public Quaternion Turn { get; private set; }     // the body's -> the target's

    public bool CarriesHeld { get => _moved; }       // whether the body's held item is parked where it holds on the model

    public PoseTarget Target { get => _target; }

    public HeldMirror Held { get => _held; }

    public Transform Source(int link) => _source[link];

    // Finds the body's humanoid bone and its bind pose for each of the model's links, and returns
    // null unless every required one is there. A link may name a second bone, used where the
    // first is missing.
    internal static PoseCopy Bind(UnityEngine.Animator animator, PoseTarget target, IReadOnlyList<PoseReach> reach, string label)
    {
        if ((UnityEngine.Object)animator == null || ((Il2CppObjectBase)animator).WasCollected || !animator.isHuman)
        {
            PoseTarget.Error(label, "the body has no humanoid animator");
            return null;
        }
        IReadOnlyList<PoseLink> links = target.Links;
        string bad = PoseSolver.ValidateReach(reach, links.Count);
        if (bad != null) { PoseTarget.Error(label, bad); return null; }
        Transform root = animator.transform;
        Dictionary<nint, UnityEngine.Matrix4x4> rest = BodyConvert.BindRest(animator, root);
        Transform[] sources = new Transform[links.Count];
        UnityEngine.Matrix4x4[] poses = new UnityEngine.Matrix4x4[links.Count];
        NumericsVector3?[] toward = new NumericsVector3?[links.Count];
        // The skip flags are cloned so that optional links dropped here do not change the target's
        // own array.
        bool[] skip = (bool[])target.Skipped.Clone();
        string missing = "";
        for (int i = 0; i < links.Count; i++)
        {
            if (skip[i]) continue;
            if (!Resolve(animator, rest, links[i].Body, links[i].BodyAlt, out sources[i], out poses[i]))
            {
                // Missing required bones are collected so that a single error names them all. A
                // missing optional bone only skips its link.
                if (!links[i].Optional) missing += (missing.Length > 0 ? ", " : "") + links[i].Body;
                else skip[i] = true;
            }
        }
        if (missing.Length > 0) { PoseTarget.Error(label, "the body lacks the bones (or their bind poses) " + missing); return null; }
        for (int i = 0; i < links.Count; i++)
        {
            if (!links[i].TowardBody.HasValue) continue;
            // A TowardBody bone that cannot be found leaves toward as null for that link.
            if (!Resolve(animator, rest, links[i].TowardBody.Value, links[i].TowardBodyAlt, out _, out UnityEngine.Matrix4x4 there)) continue;
            // Column 3 of the bind matrix is the bone's rest position.
            toward[i] = BodyConvert.N((Vector3)there.GetColumn(3));
        }
        PoseCopy copy = Create(root, animator, target, sources, poses, toward, PoseSolver.Skipped(links, skip), reach, label, false);
        // Only an animator-bound copy looks for a held item. The other Bind passes no limbs.
        copy?.FindHeld(animator, label);
        return copy;
    }

    // Finds the body's item socket, the limb whose hand it rides under, the body's other hand's
    // limb and the IK that drives that other hand.
    private void FindHeld(UnityEngine.Animator animator, string label)
    {
        var sync = animator.GetComponentInParent<PlayerSyncModelData>();
        _label = label;
        _agent = animator.GetComponentInParent<Player.PlayerAgent>();
        Transform socket = (UnityEngine.Object)sync != null ? sync.ItemAlign : null;
        if ((UnityEngine.Object)socket == null) return;
        _socketAt = ((Il2CppObjectBase)socket).Pointer;
        // A held mirror is made only where the model has the HoldsIn bone. With no owner, it
        // follows the socket instead.
        if (_target.HoldsIn >= 0 && (UnityEngine.Object)_target.Bone(_target.HoldsIn) != (UnityEngine.Object)null)
        {
            Player.PlayerAgent owner = sync.Owner;
            _held = new HeldMirror(owner, (UnityEngine.Object)owner == null ? socket : null, _target.Root.gameObject.layer, label);
        }
        for (int i = 0; i < _reach.Length; i++)
        {
            Transform bone = _source[_reach[i].End];
            // The holding limb is the first whose end bone has the socket somewhere under it.
            if (socket.IsChildOf(bone)) { _holding = i; break; }
        }
        if (_holding < 0) return;
        for (int i = 0; i < _reach.Length; i++)
        {
            if (i == _holding) continue;
            int link = _reach[i].End;
            BodyBone body = _target.Links[link].Body;
            // The other hand is the first remaining limb that ends at a hand bone.
            if (body != BodyBone.LeftHand && body != BodyBone.RightHand) continue;
            _other = i;
            break;
        }
        if (_other < 0) return;
        Transform hand = _source[_reach[_other].End];
        foreach (IK ik in BodySolvers(animator))
        {
            if (ik.GetIKSolver() is not IKSolver solver) continue;
            Il2CppReferenceArray<IKSolver.Point> points = solver.GetPoints();
            if ((object)points == null) continue;
            foreach (IKSolver.Point point in points)
            {
                // The solver is matched by its point driving the other hand, compared by pointer.
                if (point is IKSolver.Point ap && ap.transform is Transform control && control.Pointer == hand.Pointer)
                { _otherSolver = solver; return; }
            }
        }
    }

    // Binds against bones resolved elsewhere, one per link with its rest pose; a missing bone
    // skips an optional link and fails a required one.
    internal static PoseCopy Bind(Transform body, IReadOnlyList<Transform> bones, IReadOnlyList<UnityEngine.Matrix4x4> rest, UnityEngine.Animator animator, PoseTarget target, string label)
    {
        IReadOnlyList<PoseLink> links = target.Links;
        if (bones.Count != links.Count || rest.Count != links.Count)
        {
            PoseTarget.Error(label, "the body has " + bones.Count + " bones for the " + links.Count + " links");
            return null;
        }
        Transform[] sources = new Transform[links.Count];
        UnityEngine.Matrix4x4[] poses = new UnityEngine.Matrix4x4[links.Count];
        bool[] skip = (bool[])target.Skipped.Clone();
        for (int i = 0; i < links.Count; i++)
        {
            if (skip[i]) continue;
            if (bones[i] == null || ((Il2CppObjectBase)bones[i]).WasCollected)
            {
                if (links[i].Optional) { skip[i] = true; continue; }
                PoseTarget.Error(label, "the body has no bone for " + links[i].Model);
                return null;
            }
            sources[i] = bones[i];
            poses[i] = rest[i];
        }
        return Create(body, animator, target, sources, poses, new NumericsVector3?[links.Count], PoseSolver.Skipped(links, skip), Array.Empty<PoseReach>(), label, true);
    }

    private static PoseCopy Create(Transform body, UnityEngine.Animator animator, PoseTarget target, Transform[] source, UnityEngine.Matrix4x4[] pose, NumericsVector3?[] toward, bool[] skip, IReadOnlyList<PoseReach> reach, string label, bool bySight)
    {
        IReadOnlyList<PoseLink> links = target.Links;
        // Engine calls are checked before anything is built, so a gap fails the bind instead of
        // the first frame.
        if (!EngineCalls.Prepare(out string gapError)) { PoseTarget.Error(label, "an engine call is missing (" + gapError + ")"); return null; }
        NumericsVector3[] bodyPosition = new NumericsVector3[links.Count];
        NumericsQuaternion[] bodyRotation = new NumericsQuaternion[links.Count];
        List<int> active = new(links.Count);
        for (int i = 0; i < links.Count; i++)
        {
            if (skip[i]) continue;
            active.Add(i);
            bodyPosition[i] = BodyConvert.N((Vector3)pose[i].GetColumn(3));
            bodyRotation[i] = BodyConvert.N(pose[i].rotation);
        }
        // The ratio compares the model root's rest height with the body root's rest height, at
        // link 0.
        string bad = PoseSolver.Ratio(target.RootRest.Y, bodyPosition[0].Y, out float ratio);
        if (bad != null) { PoseTarget.Error(label, bad); return null; }
        if (ratio <= 0f)
        {
            // The model then keeps its rest height and only the body's turning reaches it.
            Plugin.Logger.ErrorOnce("visual-pose-copy-root-does-not-rise", "ForgeVisual pose copy " + label + ": the model's root (hips) rests at " + target.RootRest.Y.ToString("0.###") + " m, on its floor or under it, so there is no height to scale the body's by; the model keeps its rest height and does not rise, sink or sway with the body.");
        }
        NumericsQuaternion[] correction = PoseSolver.Correct(links, bodyPosition, bodyRotation, toward, target.Unframe);
        UnityEngine.Quaternion[] corrections = new UnityEngine.Quaternion[links.Count];
        for (int i = 0; i < links.Count; i++) corrections[i] = BodyConvert.U(correction[i]);
        // This corrects for world scale, e.g. a model root at lossy y 2 over a body at 1 gives 2.
        // The max guards against a zero-scaled body.
        float heightFactor = target.Root.lossyScale.y / Math.Max(0.0001f, body.lossyScale.y);
        // A ratio of 0 or less falls back to 1, e.g. ratio 0.9 with factor 2 gives Scale 1.8.
        float scale = (ratio > 0f ? ratio : 1f) * heightFactor;
        List<PoseReach> limbs = PoseSolver.Reachable(reach, skip);
        if (limbs.Count < reach.Count)
        {
            string gap = "";
            // This lists the end bones of every limb dropped because any of its three links is
            // skipped.
            foreach (PoseReach p in reach) if (skip[p.Upper] || skip[p.Lower] || skip[p.End]) gap += (gap.Length > 0 ? ", " : "") + links[p.End].Body;
            Plugin.Logger.ErrorOnce("visual-pose-copy-limb-does-not-reach", "ForgeVisual pose copy " + label + ": the limb ending at " + gap + " lacks a bone on the model or the body, so it is not bent to where the body's ends; its bones only turn as the body's do, and what the body holds in that hand stays at the body's own hand.");
        }
        PoseReach[] reaches = new PoseReach[limbs.Count];
        float[] limbScales = new float[limbs.Count];
        NumericsVector3[] restAt = target.RestAt;
        for (int i = 0; i < reaches.Length; i++)
        {
            PoseReach p = reaches[i] = limbs[i];
            limbScales[i] = PoseSolver.LimbScale(restAt[p.Upper], restAt[p.Lower], restAt[p.End], bodyPosition[p.Upper], bodyPosition[p.Lower], bodyPosition[p.End], ratio) * heightFactor;
        }
        return new PoseCopy(body, animator, target, source, active.ToArray(), corrections, bodyPosition[0], ratio, scale, reaches, limbScales, bySight);
    }

    private static bool Resolve(UnityEngine.Animator animator, Dictionary<nint, UnityEngine.Matrix4x4> rest, BodyBone first, BodyBone? second, out Transform bone, out UnityEngine.Matrix4x4 pose)
    {
        bone = animator.GetBoneTransform((HumanBodyBones)first);
        // A bone counts only with a bind pose; otherwise the second bone is tried.
        if ((UnityEngine.Object)bone != null && rest.TryGetValue(bone.Pointer, out pose)) return true;
        if (second.HasValue && (bone = animator.GetBoneTransform((HumanBodyBones)second.Value)) != null && rest.TryGetValue(bone.Pointer, out pose)) return true;
        bone = null; pose = default; return false;
    }

    // Turns the model's bones as the body's, bends its limbs to where the body's ends are and
    // carries the body's items onto it. False once the body, its animator or the model is gone.
    public bool Apply()
    {
        // && binds before ||, so the animator check applies only to a copy bound with an animator;
        // a missing body or model root stops the copy in every case.
        if ((object)_animator != null && NativeObjects.GoneAt(_animatorAt) || NativeObjects.GoneAt(_bodyAt) || NativeObjects.GoneAt(_rootAt)) return false;
        // While the model is unseen, no bone is moved, but the copy stays followed and may still
        // report itself while recording is watched.
        if (!_shown)
        {
            if (ReferenceEquals(_target.Reported, this) || !Recording.Watched) return true;

            Report();
            return true;
        }
        // turn maps the body's world rotations into the model's: the model root's rotation times
        // the inverse of the body's.
        NumericsQuaternion turn = BodyConvert.N(EngineCalls.Rotation(_rootAt)) * NumericsQuaternion.Inverse(BodyConvert.N(EngineCalls.Rotation(_bodyAt)));
        Quaternion turned = BodyConvert.U(turn);
        Turn = turned;
        Transform[] bones = _target.Bones;
        // The body's root is read in the body's local space and placed in the model root's space,
        // scaled by the ratio.
        NumericsVector3 sourceRoot = BodyConvert.N(_body.InverseTransformPoint(_source[0].position));
        bones[0].position = _target.Root.TransformPoint(BodyConvert.U(PoseSolver.Root(_target.RootRest, sourceRoot, _rootRest, _ratio)));
        foreach (int link in _active)
        {
            nint sourceAt = _sourceAt[link], boneAt = _boneAt[link];
            if (NativeObjects.GoneAt(sourceAt) || NativeObjects.GoneAt(boneAt)) return false;
            // The rotation is kept per link so that Reach can restore a limb's end bone after
            // bending it.
            Quaternion rotation = _turned[link] = BodyConvert.U(turn * BodyConvert.N(EngineCalls.Rotation(sourceAt)) * _correctionN[link]);
            EngineCalls.SetRotation(boneAt, rotation);
        }
        // After every bone has turned.
        if (_fitLeft is not null && !FingerSkin.Off)
        {
            float rootScale = _target.Root.lossyScale.x;
            _fitLeft.Fit(rootScale);
            _fitRight.Fit(rootScale);
        }
        bool carried = false;
        Vector3 modelHand = default, bodyHand = default;
        if (_holding >= 0 && !NativeObjects.GoneAt(_socketAt))
        {
            // The socket turns with the hand it rides under, so this limb is done before the item is aimed.
            int carrier = _reach[_holding].End;
            // The holding limb is bent before its hand position is read, so the item is aimed at
            // the bent hand.
            Reach(_holding, turn, default, 0f);
            modelHand = EngineCalls.Position(_boneAt[carrier]); bodyHand = EngineCalls.Position(_sourceAt[carrier]);
            Carry(modelHand, bodyHand, turned);
            carried = true;
        }
        // While the body holds something, the other hand is drawn toward where the body's own is
        // from the holding hand, by as much as the body's IK weighs it.
        for (int i = 0; i < _reach.Length; i++)
        {
            // The holding limb was already bent above, so it is not bent a second time.
            if (i == _holding && carried) continue;
            if (i == _other && carried && _otherSolver != null)
            {
                NumericsVector3 grip = BodyConvert.N(modelHand) + NumericsVector3.Transform(BodyConvert.Position(_sourceAt[_reach[i].End]) - BodyConvert.N(bodyHand), turn);
                // The weight is clamped to 0..1 so that the lerp stays between the reached end and
                // the grip.
                Reach(i, turn, grip, Math.Clamp(_otherSolver.GetIKPositionWeight(), 0f, 1f));
            }
            else Reach(i, turn, default, 0f);
        }
        CarrySlots(turn);
        PlaceHeld();
        if (!ReferenceEquals(_target.Reported, this) && Recording.Watched) Report();

        return true;
    }

    public void PlaceHeld()
    {
        if (_held == null) return;
        float now = Frame.UnscaledTime;
        // Refreshing is throttled to HeldCheck, while placing happens every frame.
        if (now >= _nextHeld) { _nextHeld = now + HeldCheck; _held.Refresh(); }
        _held.Place(this, _source[_target.HoldsIn], _target.Bones[_target.HoldsIn]);
    }

    private void Report()
    {
        // Only one copy per target is reported at a time, and the previous one is unreported
        // first.
        _target.Reported?.Unreport();
        _target.Reported = this;
        Recording.Model(new ShownModel(ShownModelKind.Follows, 0, null, _body, _target.Root));
    }

    internal void Unreport()
    {
        if (!ReferenceEquals(_target.Reported, this)) return;
        _target.Reported = null;
        // The report with no body tells the recording that the model no longer follows anything.
        if (Recording.Watched) Recording.Model(new ShownModel(ShownModelKind.Follows, 0, null, null, _target.Root));
    }

    // Bends a limb so its end sits where the body's does from the limb's upper bone, scaled to
    // the model, or toward the grip by the weight given.
    private void Reach(int i, NumericsQuaternion turn, NumericsVector3 grip, float weight)
    {
        PoseReach limb = _reach[i];
        NumericsVector3 bodyUpper = BodyConvert.Position(_sourceAt[limb.Upper]);
        NumericsVector3 end = BodyConvert.Position(_boneAt[limb.Upper]) + NumericsVector3.Transform(BodyConvert.Position(_sourceAt[limb.End]) - bodyUpper, turn) * _limb[i];
        if (weight > 0f) end = NumericsVector3.Lerp(end, grip, weight);
        LimbReach.Bend(_boneAt[limb.Upper], _boneAt[limb.Lower], _boneAt[limb.End], end, NumericsVector3.Transform(BodyConvert.Position(_sourceAt[limb.Lower]) - bodyUpper, turn));
        // Bending turns the end bone, so its own copied turn is set again afterward.
        EngineCalls.SetRotation(_boneAt[limb.End], _turned[limb.End]);
    }

    // Moves the body's item socket from the body's hand to the model's, keeping its own place
    // for putting back.
    private void Carry(Vector3 hand, Vector3 bodyHand, Quaternion turn)
    {
        nint socket = _socketAt;
        // If the socket is still parked from an earlier frame, its own local place is put back
        // first, so that the world place read next is the body's and not the model's. Otherwise
        // that local place is recorded here, before the socket's first move.
        if (_moved) EngineCalls.SetLocal(socket, _socketPosition, _socketRotation);
        else EngineCalls.Local(socket, out _socketPosition, out _socketRotation);
        Vector3 position = EngineCalls.Position(socket);
        Quaternion rotation = EngineCalls.Rotation(socket);
        EngineCalls.SetPosition(socket, hand + turn * (position - bodyHand));
        EngineCalls.SetRotation(socket, turn * rotation);
        // Whichever of Carry and CarrySlots runs first registers the copy, so RestoreHeld reaches
        // it only once and puts back both the socket and the slots.
        if (!_moved && !_slotsMoved) Carried.Add(this);
        _moved = true;
    }

    // Carries each put-away item from the body's bone it hangs under to the model's, turned and
    // scaled; each item's own place is kept at its first carrying frame and put back before the
    // next.
    private void CarrySlots(NumericsQuaternion turn)
    {
        // Slots are read again only on a frame that starts with them at their own places. While
        // they are parked, they are only put back to the places saved earlier.
        if (_slotsMoved) PutSlotsBack();
        else
        {
            if ((UnityEngine.Object)_agent != null && Frame.UnscaledTime >= _nextSlots) ReadSlots();
            // With no slots, this returns before _slotsMoved is set, so the copy is not registered
            // as carrying.
            if (_slotAt.Length == 0) return;
            for (int i = 0; i < _slotAt.Length; i++)
            {
                if (_slotLink[i] < 0 || NativeObjects.GoneAt(_slotAt[i])) continue;
                EngineCalls.Local(_slotAt[i], out _slotPosition[i], out _slotRotation[i]);
            }
        }
        float factor = Scale;
        for (int i = 0; i < _slotAt.Length; i++)
        {
            int link = _slotLink[i];
            nint at = _slotAt[i];
            if (link < 0 || NativeObjects.GoneAt(at)) continue;
            // The offset from the body's bone is turned and scaled by Scale, e.g. 0.1 m under the
            // body's bone at Scale 1.2 becomes 0.12 m under the model's bone.
            NumericsVector3 offset = NumericsVector3.Transform(BodyConvert.Position(at) - BodyConvert.Position(_sourceAt[link]), turn) * factor;
            EngineCalls.SetPosition(at, BodyConvert.U(BodyConvert.Position(_boneAt[link]) + offset));
            // Setting the position leaves the world rotation as the body's, so turn is applied to
            // it only once.
            EngineCalls.SetRotation(at, BodyConvert.U(turn * BodyConvert.N(EngineCalls.Rotation(at))));
        }
        if (!_moved && !_slotsMoved) Carried.Add(this);
        _slotsMoved = true;
    }

    private void PutSlotsBack()
    {
        for (int i = 0; i < _slotAt.Length; i++)
        {
            if (_slotLink[i] < 0 || NativeObjects.GoneAt(_slotAt[i])) continue;
            EngineCalls.SetLocal(_slotAt[i], _slotPosition[i], _slotRotation[i]);
        }
    }

    // The parents of the player's put-away items, searched for again about once a second, and
    // the bone each hangs under.
    private void ReadSlots()
    {
        _nextSlots = Frame.UnscaledTime + 1f;
        _read.Clear();
        _readAt.Clear();
        // Once the agent is gone, the read list is empty, so any earlier slots are dropped below
        // and no more reads happen.
        if (NativeObjects.Gone(_agent)) _agent = null;
        else if (_agent.Owner is { } owner && Player.PlayerBackpackManager.TryGetBackpack(owner, out Player.PlayerBackpack backpack) && backpack != null)
        {
            foreach (var slot in Kinds)
            {
                if (!backpack.TryGetBackpackItem(slot, out Player.BackpackItem item)) continue;
                if (item?.Instance is not Item instance) continue;
                Transform parent = instance.transform.parent;
                // Several slots can share one parent, and the hand socket is carried by Carry, so
                // both are skipped.
                if (parent == null || parent.Pointer == _socketAt || _readAt.Contains(parent.Pointer)) continue;
                var itemHolder = _agent.FPItemHolder;
                if (itemHolder is not null && !itemHolder.WasCollected && itemHolder != null && (parent.Pointer == itemHolder.transform.Pointer || parent.IsChildOf(itemHolder.transform))) continue; // what the body holds stays with it; what is put away does not
                _read.Add(parent);
                _readAt.Add(parent.Pointer);
            }
        }
        // When the same parents come back in the same order, the arrays are kept.
        if (_readAt.Count == _slotAt.Length)
        {
            bool same = true;
            for (int i = 0; same && i < _readAt.Count; i++) same = _readAt[i] == _slotAt[i];
            if (same) return;
        }
        int slots = _readAt.Count;
        _slotAt = _readAt.ToArray();
        _slotLink = new int[slots];
        _slotPosition = new Vector3[slots];
        _slotRotation = new Quaternion[slots];
        string loose = "";
        for (int slot = 0; slot < slots; slot++)
        {
            int link = Anchor(_read[slot]);
            // Both -1 and -2 mean the slot is not carried.
            _slotLink[slot] = link < 0 ? -1 : link;
            // && binds before ||. A slot is logged when it hangs under the body's root, or under
            // no driven bone while inside the player's hierarchy. Slots outside the player go
            // unlogged.
            if (link == -1 || link == -2 && (UnityEngine.Object)_agent != null && _read[slot].IsChildOf(_agent.transform)) loose += (loose.Length > 0 ? ", " : "") + _read[slot].name;
        }
        if (loose.Length > 0) Plugin.Logger.ErrorOnce("visual-pose-copy-slot-not-carried", "ForgeVisual pose copy " + _label + ": the put-away item slots " + loose + " hang on the player under no bone the copy follows, so what is put away there stays where the body carries it.");
    }

    // The bone a transform hangs under, by walking parents: -1 where the body's own root comes
    // first, -2 where nothing the copy drives does, else the body's source bone that holds it.
    private int Anchor(Transform bone)
    {
        for (Transform t = bone.parent; t != null; t = t.parent)
        {
            // Each parent is checked against the body's root before the driven bones, and the
            // nearest ancestor wins.
            if (t.Pointer == _bodyAt) return -1;
            foreach (int link in _active)
            {
                if (_sourceAt[link] == t.Pointer) return link;
            }
        }
        return -2;
    }

    // Puts back the items of every copy that has carried them.
    internal static void RestoreHeld()
    {
        // After the loop Carried is cleared, so each copy registers again on its next carrying
        // frame.
        for (int i = Carried.Count - 1; i >= 0; i--) Carried[i].PutBack();
        Carried.Clear();
    }

    private void PutBack()
    {
        // _slotsMoved is cleared so that the next CarrySlots records fresh local places.
        if (_slotsMoved) { _slotsMoved = false; PutSlotsBack(); }
        if (!_moved) return;
        // This is cleared even when the socket is gone, so a dead socket is never put back.
        _moved = false;
        if (NativeObjects.GoneAt(_socketAt)) return;
        EngineCalls.SetLocal(_socketAt, _socketPosition, _socketRotation);
    }

    // Starts following the body, applied right after the body's own IK solvers have all run
    // each frame, or from TickAll where none runs.
    public void Follow()
    {
        // Following holds each copy once. Without an animator, only TickAll applies the copy.
        if (_following) return;
        _following = true;
        Following.Add(this);
        if (_animator == null) return;
        _solvers = BodySolvers(_animator);
        if (_solvers.Length == 0) return;
        // One delegate instance is kept so that Unfollow can remove exactly it. Combining keeps
        // any handlers already set on the solver.
        _solved = (IKSolver.UpdateDelegate)new Action(Solved);
        foreach (IK ik in _solvers)
        {
            var solver = ik.GetIKSolver();
            solver.OnPostUpdate = solver.OnPostUpdate == null ? _solved : Il2CppSystem.Delegate.Combine(solver.OnPostUpdate, _solved).Cast<IKSolver.UpdateDelegate>();
        }
    }

    private static IK[] BodySolvers(UnityEngine.Animator animator)
    {
        Transform root = animator.transform;
        List<IK> found = new();
        HashSet<nint> seen = new();
        // The IK under the animator's parent, the player and the player's sync IK, kept where its
        // root lies on the animator's line of the hierarchy.
        Player.PlayerAgent player = animator.GetComponentInParent<Player.PlayerAgent>();
        foreach (UnityEngine.Component anchor in new UnityEngine.Component[] { root.parent != null ? root.parent : root, player, player != null ? player.SyncIK : null })
        {
            if (anchor == null || ((Il2CppObjectBase)anchor).WasCollected) continue;
            foreach (IK ik in anchor.GetComponentsInChildren<IK>(true))
            {
                if (ik == null || !seen.Add(ik.Pointer)) continue;
                if (ik.GetIKSolver() is not IKSolver solver || solver.GetRoot() is not Transform driven) continue;
                // Only IK whose root is the animator's transform, lies under it or holds it drives
                // this body. The three anchors may overlap, so seen drops repeats by pointer.
                if (driven != root && !driven.IsChildOf(root) && !root.IsChildOf(driven)) continue;
                found.Add(ik);
            }
        }
        return found.ToArray();
    }

    // The frame the body's solves are counted for, how many are expected in it and how many
    // have run.
    private int _frame = int.MinValue, _expected, _done;

    private void Begin(int frame)
    {
        _frame = frame;
        _done = 0;
        _expected = 0;
        bool lost = false;
        foreach (IK ik in _solvers)
        {
            if (NativeObjects.Gone(ik)) { lost = true; continue; }
            if (!((Behaviour)ik).isActiveAndEnabled || !ik.GetIKSolver().initiated) continue;
            _expected++;
        }
        // Solvers whose native objects are gone are dropped for good. Disabled or uninitiated ones
        // stay and only go uncounted this frame.
        if (lost) _solvers = Array.FindAll(_solvers, ik => !NativeObjects.Gone(ik));
    }

    private void Solved()
    {
        int frame = Frame.Count;
        if (frame != _frame) Begin(frame);
        // The copy is applied when the last solve expected this frame arrives. Earlier solves only
        // add to the count.
        if (++_done < _expected || !_following) return;
        // The slot is looked up by index because ApplyFollowing removes the copy by slot when it
        // fails.
        int slot = Following.IndexOf(this);
        if (slot >= 0) ApplyFollowing(slot);
    }

    // Lets each copy followed by sight run its body's animator only while the model is seen.
    internal static void WakeAll()
    {
        for (int i = 0; i < Following.Count; i++)
        {
            if (Following[i]._bySight) Following[i].Wake();
        }
    }

    private void Wake()
    {
        SkinnedMeshRenderer skin = _target.Skin;
        if (NativeObjects.Gone(skin) || NativeObjects.GoneAt(_animatorAt)) return;
        // The renderer's own flag is checked first, with a cone test against the scene's eye as a
        // fallback.
        bool seen = skin.isVisible || InView(skin);
        if (seen == _shown) return;
        _shown = seen;
        UnityEngine.Animator animator = _animator;
        if (!seen)
        {
            // The original culling mode is restored while unseen, so the engine may cull the
            // animation again.
            animator.cullingMode = _culling;
            return;
        }
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        // Update(0) evaluates the pose now without advancing time, so the first shown frame does
        // not use a stale pose.
        if (animator.isActiveAndEnabled) animator.Update(0f);
    }

    private static bool InView(Renderer skin)
    {
        if (!Scene.HasEye) return false;
        // The renderer's bounds are used where the engine call gives none.
        if (!EngineCalls.Bounds(skin, out Vector3 center, out Vector3 extents))
        {
            Bounds bounds = skin.bounds;
            center = bounds.center;
            extents = bounds.extents;
        }
        Vector3 eye = Scene.Eye;
        Vector3 forward = Scene.EyeForward;
        // The radius is the length of the extents, which gives the box's bounding sphere, e.g.
        // (0.3, 0.9, 0.3) gives about 0.99.
        float radius = (float)Math.Sqrt(extents.x * extents.x + extents.y * extents.y + extents.z * extents.z);
        return !CullMath.Hidden(false, center.x - eye.x, center.y - eye.y, center.z - eye.z, radius, 0f, forward.x, forward.y, forward.z, Scene.TanCone);
    }

    // Applies every following copy whose body has no solver running this frame.
    internal static void TickAll()
    {
        int frame = Frame.Count;
        // This walks backward because ApplyFollowing may remove the current slot.
        for (int slot = Following.Count - 1; slot >= 0; slot--)
        {
            PoseCopy copy = Following[slot];
            if (copy._solvers.Length > 0)
            {
                if (copy._frame != frame) copy.Begin(frame);
                // A body with active, initiated solvers is left to Solved, which applies the copy
                // after the last of them. Begin here has already started this frame's count.
                if (copy._expected > 0) continue;
            }
            ApplyFollowing(slot);
        }
    }

    private static void ApplyFollowing(int slot)
    {
        PoseCopy copy = Following[slot];
        try
        {
            // A false result or an exception both stop following and remove the copy. The error is
            // logged only once.
            if (copy.Apply()) return;
        }
        catch (Exception error) { Plugin.Logger.ErrorOnce("visual-pose-copy-failed", "ForgeVisual pose copy failed and stopped following: " + error); }
        copy.Unfollow();
        Following.RemoveAt(slot);
    }

    internal static void StopAll()
    {
        foreach (PoseCopy copy in Following) copy.Unfollow();
        Following.Clear();
        // Items are put back after every copy stops, so none is left parked on a model.
        RestoreHeld();
    }

    private void Unfollow()
    {
        _following = false;
        if (_solved != null) foreach (IK ik in _solvers)
            {
                if (!NativeObjects.Gone(ik) && ik.GetIKSolver() is { } solver && solver.OnPostUpdate is { } post) solver.OnPostUpdate = Il2CppSystem.Delegate.Remove(post, _solved)?.Cast<IKSolver.UpdateDelegate>();
            }
        _solvers = Array.Empty<IK>();
        _solved = null;
        // A copy still unseen is marked shown, so no later wake can cull its animator.
        if (_shown) return;
        // Shown from now on, so the body's animator runs whether seen or not.
        _shown = true;
        if (!NativeObjects.GoneAt(_animatorAt)) _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
    }

    // Stops following, puts back what was carried and gives the animator back its culling mode.
    public void Release()
    {
        if (_following) { Unfollow(); Following.Remove(this); }
        Unreport();
        PutBack();
        // PutBack does not remove the copy from Carried, so it is removed here.
        Carried.Remove(this);
        _held?.Destroy();
        _held = null;
        // The culling mode captured at bind is given back, whether or not the copy was shown.
        if (_animator != null && !_animator.WasCollected) _animator.cullingMode = _culling;
    }

    // Whether the body's animator runs for this copy; one followed by sight is woken as its
    // model comes into view.
    private bool _shown;
}
