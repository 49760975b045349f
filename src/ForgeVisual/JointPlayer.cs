using System;
using System.Collections.Generic;
using ForgeCore;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// Plays <see cref="JointClip"/>s on one body, each under its own
/// <see cref="JointMask"/>, and any number at once.
/// </summary>
/// <remarks>
/// Before a bone is first written its pose is held, and when the last
/// track claiming it stops the held pose comes back.  A bone an IK mode
/// moves is handed from where it stands to the clip over a short blend.
/// </remarks>
public sealed class JointPlayer
{
    internal const string NoHumanoidBody = "no-humanoid-body";
    internal const string SkeletonMismatch = "skeleton";
    private const float CaptureRate = 1f / 30f;

    private readonly Transform _root;
    private readonly Transform[] _bone = new Transform[ClipRig.Count];
    private readonly Quaternion[] _base = new Quaternion[ClipRig.Count];
    private readonly System.Numerics.Quaternion[] _turn = new System.Numerics.Quaternion[ClipRig.Count];
    private readonly Quaternion[] _clipWorld = new Quaternion[ClipRig.Count];
    private readonly List<Track> _tracks = new();
    private readonly List<int> _activeTracks = new();
    private readonly float[] _covered = new float[ClipRig.Count];

    // The rest pose of the hip the body was bound in.
    private readonly Vector3 _restHip;
    private readonly float _legHeight;

    // The pose each bone held before a clip first wrote it, restored when
    // the last track claiming it stops.
    private readonly IkPause _ik;
    private readonly Quaternion[] _heldRotation = new Quaternion[ClipRig.Count];
    private readonly Vector3[] _heldPosition = new Vector3[ClipRig.Count];
    private readonly bool[] _held = new bool[ClipRig.Count];

    // A bone being handed from one pose to another over HandoffSeconds.
    private readonly Quaternion[] _from = new Quaternion[ClipRig.Count];
    private readonly float[] _handAt = new float[ClipRig.Count];
    private readonly bool[] _hand = new bool[ClipRig.Count];
    private const float HandoffSeconds = 0.15f;
    /// <summary>
    /// This is the number of bones with _hand set. Busy keeps the player in Active until it reaches
    /// 0.
    /// </summary>
    private int _handing;
    private bool _listed;

    private static readonly List<JointPlayer> Active = new();

    private JointPlayer(Transform root, Quaternion[] align, Transform[] bone,
        Vector3 restHip, float legHeight, Func<Transform[], IkPause> ik)
    {
        _root = root;
        _restHip = restHip;
        _legHeight = legHeight;
        for (var i = 0; i < ClipRig.Count; i++)
        {
            _bone[i] = bone[i];
            _base[i] = align[i];
        }
        foreach (var bound in bone)
            if (bound != null)
                Matched++;
        _ik = ik(_bone);
    }

    public int Matched { get; }

    /// <summary>True while any clip is playing on the body.</summary>
    public bool Playing => _activeTracks.Count > 0;

    /// <summary>The body's bone at one clip joint, or null.</summary>
    public Transform Bone(int joint) => _bone[joint];

    /// <summary>One clip joint's rest relation to the body.</summary>
    public System.Numerics.Quaternion Base(int joint) =>
        new(_base[joint].x, _base[joint].y, _base[joint].z, _base[joint].w);

    /// <summary>The transform every clip value is relative to.</summary>
    public Transform Root => _root;

    internal bool Reports;

    // A body with an animator: the first body joints are looked up by their
    // humanoid bones, the rest by name.
    internal static JointPlayer Bind(Animator animator, Func<Transform[], IkPause> ik, string label,
        out string refusal, RigShape shape = RigShape.Body)
    {
        refusal = NoHumanoidBody;
        if (animator == null || animator.WasCollected)
        {
            Plugin.Logger.ErrorOnce("visual-joint-player-body-has-no-animator",
                $"ForgeVisual joint player {label}: the body has no animator; no clip plays on it.");
            return null;
        }
        var root = animator.transform;
        var bone = new Transform[ClipRig.Count];
        for (var i = 0; i < ClipRig.Count; i++)
        {
            // The first 20 joints take their fallback name from the humanoid bone, and the rest
            // from the clip joint name with its first letter upper-cased. Humanoid is indexed for
            // every joint, so it must hold at least JointCount entries.
            var name = i < ClipRig.BodyCount
                ? Humanoid[i].ToString()
                : char.ToUpperInvariant(ClipRig.Names[i][0]) + ClipRig.Names[i].Substring(1);
            bone[i] = animator.GetBoneTransform(Humanoid[i]) ?? Models.Find(root, name);
        }
        return Bind(root, bone, ik, label, shape, out refusal);
    }

    // A body whose joints a map names by path.
    internal static JointPlayer Bind(Transform root, RigMap map, Func<Transform[], IkPause> ik, string label)
    {
        var bone = new Transform[ClipRig.Count];
        var missing = "";
        for (var i = 0; i < ClipRig.Count; i++)
        {
            var path = map.PathOf(i);
            if (path == null)
                continue;
            // A path the map gives but the body lacks refuses the whole body. A joint with no path
            // is simply left unbound.
            bone[i] = root.Find(path) ?? Models.Find(root, path);
            if (bone[i] == null)
                missing += (missing.Length > 0 ? ", " : "") + ClipRig.Names[i] + " (" + path + ")";
        }
        if (missing.Length > 0)
        {
            Plugin.Logger.ErrorOnce("visual-joint-player-map-names-bones-body",
                $"ForgeVisual joint player {label}: the map names bones the body does not have: " +
                $"{missing}; no clip plays on it.");
            return null;
        }
        return Bind(root, bone, ik, label, RigShape.Body, out _);
    }

    // One bind serves every body shape: checks the bones against the rig,
    // takes their rest from the skinned meshes' bind poses and aligns them.
    static JointPlayer Bind(Transform root, Transform[] bone, Func<Transform[], IkPause> ik,
        string label, RigShape shape, out string refusal)
    {
        refusal = NoHumanoidBody;
        var required = RigMap.Required(shape);
        var missing = "";
        foreach (var joint in required)
            if (bone[joint] == null)
                missing += (missing.Length > 0 ? ", " : "") + ClipRig.Names[joint];
        if (missing.Length > 0)
        {
            Plugin.Logger.ErrorOnce("visual-joint-player-body-lacks-bones",
                $"ForgeVisual joint player {label}: the body lacks the bones {missing}; no clip plays on it.");
            return null;
        }
        // Every bone takes its rest from whichever renderer's bind pose binds it.
        var rest = BodyConvert.BindRest(root, root);
        var missingRest = "";
        var ok = new bool[ClipRig.Count];
        var restPosition = new System.Numerics.Vector3[ClipRig.Count];
        var restRotation = new System.Numerics.Quaternion[ClipRig.Count];
        for (var joint = 0; joint < ClipRig.Count; joint++)
        {
            if (bone[joint] == null)
                continue;
            // A bone no mesh binds has no known rest: it goes out of
            // service, and a required one refuses the body.
            if (!rest.TryGetValue(bone[joint].Pointer, out var bind))
            {
                bone[joint] = null;
                if (Array.IndexOf(required, joint) >= 0)
                    missingRest += (missingRest.Length > 0 ? ", " : "") + ClipRig.Names[joint];
                continue;
            }
            ok[joint] = true;
            restPosition[joint] = BodyConvert.N((Vector3)bind.GetColumn(3));
            restRotation[joint] = BodyConvert.N(bind.rotation);
        }
        if (missingRest.Length > 0)
        {
            Plugin.Logger.ErrorOnce("visual-joint-player-bones-are-no-skinned",
                $"ForgeVisual joint player {label}: the bones {missingRest} are in no skinned mesh, so their rest " +
                $"pose is unknown; no clip plays on it.");
            return null;
        }
        // This is read before any TurnAround.
        var restHip = BodyConvert.U(restPosition[0]);
        if (RigMap.FacesBackwards(ok, restPosition))
            RigMap.TurnAround(ok, restPosition, restRotation);
        // A bone carries one clip joint -- one retarget, one turn, one base.
        var names = "";
        for (var joint = 0; joint < ClipRig.Count; joint++)
        {
            if (bone[joint] == null)
                continue;
            for (var other = joint + 1; other < ClipRig.Count; other++)
                if (bone[other] != null && bone[other].Pointer == bone[joint].Pointer)
                    names += " The joints " + ClipRig.Names[joint] + " and " + ClipRig.Names[other] +
                             " are one bone.";
            // ...and its chain runs through the parent's bone, or the
            // parent's turn steers a bone it no longer carries.
            var parent = ClipRig.Parent[joint] >= 0 ? bone[ClipRig.Parent[joint]] : null;
            if (parent != null && !bone[joint].IsChildOf(parent))
                names += " " + ClipRig.Names[joint] + " is not under " +
                         ClipRig.Names[ClipRig.Parent[joint]] + ".";
        }
        names += RigMap.Check(ok, restPosition, shape);
        // From here on a refusal reports a skeleton mismatch rather than a missing humanoid body.
        refusal = SkeletonMismatch;
        if (names.Length > 0)
        {
            Plugin.Logger.ErrorOnce("visual-joint-player-skeleton-does-not-fit",
                $"ForgeVisual joint player {label}: the skeleton does not fit the canonical rig:{names} " +
                $"No clip plays on it.");
            return null;
        }
        RigMap.DropBrokenFingers(ok, bone);
        var aligns = JointRetarget.Aligned(ok, restPosition, restRotation);
        var align = new Quaternion[ClipRig.Count];
        for (var j = 0; j < ClipRig.Count; j++)
            align[j] = BodyConvert.U(aligns[j]);
        // The leg height: the hip's rest above the feet.
        var sum = 0f;
        var count = 0;
        // Joints 3 and 6 are the feet. For example, a hip rest at 1.0 with feet at 0.08 and 0.10
        // gives 0.91. With neither foot bound the height is 0, which refuses a Body.
        foreach (var joint in new[] { 3, 6 })
        {
            if (!ok[joint])
                continue;
            sum += restPosition[joint].Y;
            count++;
        }
        var legHeight = count > 0 ? restHip.y - sum / count : 0f;
        // The negated test also refuses a NaN height.
        if (shape == RigShape.Body && !(legHeight > 0.1f))
        {
            Plugin.Logger.ErrorOnce("visual-joint-player-bodys-legs-have",
                $"ForgeVisual joint player {label}: the body's legs have no height; no clip plays on it.");
            return null;
        }
        refusal = null;
        return new JointPlayer(root, align, bone, restHip, legHeight, ik);
    }

    static readonly HumanBodyBones[] Humanoid =
    {
        HumanBodyBones.Hips,
        HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
        HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot,
        HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest,
        HumanBodyBones.LeftShoulder, HumanBodyBones.LeftUpperArm,
        HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
        HumanBodyBones.RightShoulder, HumanBodyBones.RightUpperArm,
        HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
        HumanBodyBones.Neck, HumanBodyBones.Head,
        HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftThumbIntermediate, HumanBodyBones.LeftThumbDistal,
        HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal,
        HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal,
        HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal,
        HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal,
        HumanBodyBones.RightThumbProximal, HumanBodyBones.RightThumbIntermediate, HumanBodyBones.RightThumbDistal,
        HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal,
        HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal,
        HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal,
        HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal
    };

    // Captured clips, keyed by the avatar, the animator controller and the
    // clip's name: one clip name may record different motion on two models.
    static readonly Dictionary<(string Avatar, string Controller, string Name), JointClip> Captured = new();

    /// <summary>Plays a clip as the next track; returns its handle.</summary>
    /// <remarks>
    /// Every other track keeps its weight, so a new clip adds to what is
    /// already playing instead of replacing it.
    /// </remarks>
    public JointTrack Play(JointClip clip, in JointPlayback playback)
    {
        if (clip == null)
            throw new ArgumentNullException(nameof(clip));
        // A freed slot is reused, so slot indices stay small and stable. The generation bump below
        // makes handles to the slot's previous clip no longer Live.
        var slot = _tracks.FindIndex(track => track.Clip == null);
        if (slot < 0)
        {
            slot = _tracks.Count;
            _tracks.Add(new Track());
        }
        var track = _tracks[slot];
        var mask = playback.Mask ?? JointMask.FullBody;
        // Resolve writes into the track's own mask, which is then zeroed for unbound bones and
        // joints past the clip's count.
        mask.Resolve(track.Mask, UnderPath);
        var claimed = false;
        for (var j = 0; j < ClipRig.Count; j++)
        {
            // A bone with no transform, or one the clip carries no relation
            // for, cannot be played: it stays at its held pose.
            if (_bone[j] == null || j >= clip.Joints)
                track.Mask[j] = 0f;
            claimed |= track.Mask[j] > 0f;
        }
        if (!claimed)
            throw new ArgumentException("The mask covers none of this body's bones.", nameof(playback));
        // Take every claimed bone into this player's hold before the first
        // pose writes it, so stopping reaches a bone only that clip held --
        // an older clip may still claim it, which keeps that clip's hand.
        for (var j = 0; j < ClipRig.Count; j++)
        {
            if (track.Mask[j] <= 0f)
                continue;
            // Only the first claim records the held pose, so a bone already held keeps the pose it
            // had before the earliest clip still claiming it.
            if (!_held[j])
            {
                _heldRotation[j] = _bone[j].localRotation;
                _heldPosition[j] = _bone[j].localPosition;
                _held[j] = true;
                // New to the hold: hand it from wherever it stands to the
                // clip's first frame rather than jumping to it.
                if (_ik.Moves(j))
                    BeginHandoff(j, _heldRotation[j]);
            }
        }
        track.Clip = clip;
        track.Start = Time.time - playback.Start;
        track.Loop = playback.Loop;
        track.Weight = playback.Weight;
        track.Began = Time.time;
        track.FadeIn = playback.FadeIn;
        track.FadeOut = playback.FadeOut;
        track.Ending = float.PositiveInfinity;
        track.Generation++;
        track.Reported = false;
        track.Fading = false;
        track.UsesWeights = false;
        _activeTracks.Add(slot);
        Enlist();
        HoldIk();
        ReportStart(slot, track);
        return new JointTrack(this, slot, track.Generation);
    }

    // A started track is reported to the recording only while it is
    // watched and the body's anchor is tracked.
    void ReportStart(int slot, Track track)
    {
        // A clip with an empty name is never reported.
        if (!Reports || !ForgeCore.Recording.Watched || track.Clip.Name.Length == 0)
            return;
        var anchor = ForgeCore.Recording.Anchor(_root);
        if (anchor.Kind == ForgeCore.AnchorKind.World)
            return;
        track.Reported = true;
        ForgeCore.Recording.Pose(new ShownPose(ShownPoseKind.Start, anchor, slot,
            RecordingNames.Of(track.Clip.Name), Time.time - track.Start, track.Loop, track.Weight,
            track.FadeIn, track.FadeOut, track.Mask));
    }

    void ReportStop(int slot, float fade)
    {
        var track = _tracks[slot];
        if (!track.Reported || !ForgeCore.Recording.Watched)
            return;
        ForgeCore.Recording.Pose(new ShownPose(ShownPoseKind.Stop,
            ForgeCore.Recording.Anchor(_root), slot, 0, 0f, false, 0f, 0f, fade, null));
        // A full stop ends the notion of this slot; a fading one keeps the
        // flag so a later stop is still reported.
        if (fade <= 0f)
            track.Reported = false;
    }

    /// <summary>The same start again, fading out what was playing.</summary>
    public JointTrack CrossFade(in JointTrack from, JointClip clip, in JointPlayback playback, float fade)
    {
        // With a fade of 0 the old track stops first, so its bones go back to their held pose
        // before the new clip holds them again. With a fade above 0 the old track still claims
        // them, so the first held pose carries over.
        from.Stop(fade);
        return Play(clip, in playback);
    }

    // A gameplay clip on this body, captured over the bind.  Only humanoid
    // clips are captured; each is captured once per avatar and controller.
    public JointClip CaptureGameClip(string name, Animator animator, Animator source, out string refusal)
    {
        refusal = null;
        if (animator.avatar == null || !animator.avatar.isHuman)
        {
            refusal = "not-human";
            return null;
        }
        var controller = source != null ? source.runtimeAnimatorController : null;
        var key = (animator.avatar.name, controller != null ? controller.name : "", name);
        // Only successful captures are cached; each refusal is worked out again on the next call.
        if (Captured.TryGetValue(key, out var known))
            return known;
        var clip = FindGameClip(name, controller);
        if (clip == null)
        {
            refusal = "no-such-clip";
            return null;
        }
        // Generic motion plays by bone path and positions, not by humanoid
        // turns -- refuse it rather than mis-retarget it.
        if (!clip.humanMotion)
        {
            refusal = "not-human";
            return null;
        }
        var captured = Capture(clip, animator.gameObject, CaptureRate);
        captured.Name = "game/" + name;
        return Captured[key] = captured;
    }

    // A clip the controller carries by name, else any loaded clip of that
    // name, a humanoid one before a generic one.
    public static AnimationClip FindGameClip(string name, RuntimeAnimatorController controller)
    {
        if (controller != null)
            foreach (var clip in controller.animationClips)
                if (clip.name == name)
                    return clip;
        AnimationClip generic = null;
        // This searches every loaded clip, preferring humanoid motion over the first generic one
        // found.
        foreach (var found in Resources.FindObjectsOfTypeAll(Il2CppType.Of<AnimationClip>()))
            if (found.name == name)
            {
                var clip = found.TryCast<AnimationClip>();
                if (clip != null)
                {
                    if (clip.humanMotion)
                        return clip;
                    generic ??= clip;
                }
            }
        return generic;
    }

    // Samples the clip on the body frame by frame and records each body
    // joint's turn; the body's pose is put back afterwards.
    JointClip Capture(AnimationClip clip, GameObject animated, float rate)
    {
        // The +1 adds a frame at the clip's end, and Math.Min below clamps that last sample to
        // clip.length. A zero-length clip still yields 2 frames.
        var frames = Math.Max(2, Mathf.CeilToInt(clip.length / rate) + 1);
        // Only the first 20 joints, the body joints without the fingers, are captured.
        var joints = ClipRig.BodyCount;
        var heldRotation = new Quaternion[ClipRig.Count];
        var heldPosition = new Vector3[ClipRig.Count];
        for (var j = 0; j < ClipRig.Count; j++)
            if (_bone[j] is { } bone)
            {
                heldRotation[j] = bone.localRotation;
                heldPosition[j] = bone.localPosition;
            }
        var heldBodyPosition = _root.localPosition;
        var heldBodyRotation = _root.localRotation;
        var raw = new System.Numerics.Quaternion[frames * joints];
        var hips = new System.Numerics.Vector3[frames];
        for (var t = 0; t < frames; t++)
        {
            clip.SampleAnimation(animated, Math.Min(t * rate, clip.length));
            // This is recomputed every frame because sampling may move the root; the root's pose
            // is put back after the loop.
            var worldToBody = Quaternion.Inverse(_root.rotation);
            for (var j = 0; j < joints; j++)
            {
                Quaternion turn;
                if (_bone[j] is { } bone)
                    turn = worldToBody * bone.rotation * Quaternion.Inverse(_base[j]);
                else if (ClipRig.Parent[j] >= 0)
                {
                    // A joint with no bone inherits its parent's turn from this frame's row. That
                    // only works if the parent's index is lower than the child's.
                    var above = raw[t * joints + ClipRig.Parent[j]];
                    turn = new Quaternion(above.X, above.Y, above.Z, above.W);
                }
                else
                    turn = Quaternion.identity;
                raw[t * joints + j] = new System.Numerics.Quaternion(turn.x, turn.y, turn.z, turn.w);
            }
            // The hip's height above its rest, body-local, scaled into the
            // canonical skeleton.
            var offset = _root.InverseTransformPoint(_bone[0].position) - _restHip;
            // This scales the hip rise into the canonical skeleton. For example, if this body's
            // legs are half ClipRig.LegHeight, a 0.1 rise is recorded as 0.2. Pose multiplies it
            // back down.
            var height = offset.y * (ClipRig.LegHeight / _legHeight);
            hips[t] = new System.Numerics.Vector3(0f, height, 0f);
        }
        for (var j = 0; j < ClipRig.Count; j++)
            if (_bone[j] is { } bone)
            {
                bone.localRotation = heldRotation[j];
                bone.localPosition = heldPosition[j];
            }
        _root.localPosition = heldBodyPosition;
        _root.localRotation = heldBodyRotation;
        return JointClip.FromTurns(rate, joints, raw, hips);
    }

    /// <summary>Stops every clip; the body keeps its last pose.</summary>
    public void Stop()
    {
        // StopSlot removes the slot from _activeTracks, which ends the loop; taking the last entry
        // avoids shifting the list.
        while (_activeTracks.Count > 0)
        {
            var slots = _activeTracks;
            StopSlot(slots[slots.Count - 1]);
        }
    }

    /// <summary>Fades every clip out and stops each when its own fade ends.</summary>
    public void Stop(float seconds)
    {
        if (seconds <= 0f)
        {
            Stop();
            return;
        }
        // Here seconds is above 0, so FadeSlot never calls StopSlot and the list is not changed
        // while it is enumerated.
        foreach (var slot in _activeTracks)
            FadeSlot(slot, seconds);
    }

    internal void FadeSlot(int slot, float seconds)
    {
        if (seconds <= 0f)
            StopSlot(slot);
        else
        {
            var track = _tracks[slot];
            track.FadeOut = seconds;
            track.Fading = true;
            // A second fade can only bring the end nearer, never push it back.
            track.Ending = Math.Min(track.Ending, Time.time + seconds);
            ReportStop(slot, seconds);
        }
    }

    internal void SeekSlot(int slot, float elapsed)
    {
        var track = _tracks[slot];
        // This rebases the clip clock. For example, an elapsed of 2 puts Start 2 s before now.
        track.Start = Time.time - elapsed;
        if (!track.Fading)                  // a fading track keeps its end
            track.Ending = float.PositiveInfinity;
    }

    internal void WeighSlot(int slot, float weight) => _tracks[slot].Weight = weight;

    internal void WeighJoints(int slot, System.ReadOnlySpan<float> weights)
    {
        var track = _tracks[slot];
        // CopyTo throws if the span holds more than JointCount weights. A shorter span leaves the
        // remaining entries as they were.
        weights.CopyTo(track.Weights ??= new float[ClipRig.Count]);
        track.UsesWeights = true;
    }

    // A handle's slot still holds the generation it was handed.
    internal bool Live(int slot, int generation) =>
        _tracks[slot].Clip != null && _tracks[slot].Generation == generation;

    internal float StartOf(int slot) => _tracks[slot].Start;

    // A finishing clip gives each bone it moved back to its held pose,
    // unless a clip still playing claims it.
    internal void StopSlot(int slot)
    {
        // Stopping a free slot does nothing.
        if (_tracks[slot].Clip == null)
            return;
        // This is reported before the clip is cleared.
        ReportStop(slot, 0f);
        _tracks[slot].Clip = null;
        _activeTracks.Remove(slot);
        if (!Playing)
        {
            // When the last track stops, coverage is cleared so every held bone is restored below.
            // Otherwise coverage is recomputed without this track.
            _ik.Release();
            Array.Clear(_covered);
        }
        else
            HoldIk();
        for (var j = 0; j < ClipRig.Count; j++)
        {
            // A bone another track still covers keeps its held pose stored for that track's stop.
            if (!_held[j] || _covered[j] > 0f)
                continue;
            _held[j] = false;
            var bone = _bone[j];
            if (bone == null || bone.WasCollected)
                continue;
            if (_ik.Moves(j))
            {
                // The bone is handed from the clip's last pose to the held one rather than
                // snapping. Enlist keeps the player ticking while no track plays.
                BeginHandoff(j, bone.localRotation);
                Enlist();
            }
            bone.localRotation = _heldRotation[j];
            bone.localPosition = _heldPosition[j];
        }
    }

    bool UnderPath(int joint, string path, bool subtree)
    {
        var bone = _bone[joint];
        var root = _root.Find(path);
        return bone != null && root != null &&
               (bone.Pointer == root.Pointer || (subtree && bone.IsChildOf(root)));
    }

    /// <summary>
    /// _covered holds, per bone, the largest mask weight among playing tracks.
    /// </summary>
    void HoldIk()
    {
        Array.Clear(_covered);
        foreach (var slot in _activeTracks)
            for (var j = 0; j < ClipRig.Count; j++)
                _covered[j] = Mathf.Max(_covered[j], _tracks[slot].Mask[j]);
        _ik.Hold(_covered);
    }

    internal static void TickAll()
    {
        var now = ForgeCore.Frame.GameTime;
        // The loop runs in reverse so RemoveAt skips no player.
        for (var i = Active.Count - 1; i >= 0; i--)
        {
            var player = Active[i];
            // With a destroyed root, everything is dropped without restoring any bone.
            if (player._root == null || player._root.WasCollected)
            {
                Active.RemoveAt(i);
                foreach (var track in player._tracks)
                    track.Clip = null;
                player._activeTracks.Clear();
                player._handing = 0;
                player._listed = false;
            }
            else if (!player.Busy)
            {
                Active.RemoveAt(i);
                player._listed = false;
            }
            else if (!player.Manual)
            {
                // A failure is contained to one player, so the others still pose this frame.
                try
                {
                    player.PoseAll(now);
                }
                catch (Exception caught)
                {
                    Scene.StepFailed("joint clips", caught);
                }
            }
        }
    }

    public bool Manual { get; set; }

    public void Pose()
    {
        if (!Busy || _root == null || _root.WasCollected)
            return;
        PoseAll(ForgeCore.Frame.GameTime);
    }

    internal static void StopAll()
    {
        // Stop leaves Active unchanged; only TickAll removes players.
        for (var i = Active.Count - 1; i >= 0; i--)
            Active[i].Stop();
    }

    void PoseAll(float now)
    {
        for (var i = 0; i < _activeTracks.Count;)
        {
            var slot = _activeTracks[i];
            var track = _tracks[slot];
            var time = now - track.Start;
            // A one-shot clip's end is worked out on its first posed frame, from Began + (Duration
            // - (Began - Start)), which is Start + Duration. For example, Began 12, Start 10 and
            // Duration 5 give an end of 15. SeekSlot resets Ending to infinity so the end is
            // worked out again.
            if (!track.Loop && float.IsPositiveInfinity(track.Ending))
                track.Ending = track.Began + (track.Clip.Duration - (track.Began - track.Start));
            if (now >= track.Ending)
            {
                // Stopping removes the slot from the list, so this track is
                // not advanced this frame.
                StopSlot(slot);
                // StopSlot removed this entry, so i already points at the next one.
                continue;
            }
            // For example, a FadeIn of 0.5 checked 0.25 s after Began gives 0.5. A looping track
            // with no stop has an infinite Ending, so its fade-out term stays at 1.
            var envelope = track.FadeIn > 0f
                ? Mathf.Clamp01((now - track.Began) / track.FadeIn)
                : 1f;
            if (track.FadeOut > 0f)
                envelope = Mathf.Min(envelope, Mathf.Clamp01((track.Ending - now) / track.FadeOut));
            Pose(track, time, Smooth(envelope));
            i++;
        }
        // This runs after every track has posed, so each handed bone blends toward this frame's
        // final pose.
        Handoff(now);
    }

    bool Busy => Playing || _handing > 0;

    void Enlist()
    {
        if (_listed)
            return;
        _listed = true;
        Active.Add(this);
    }

    /// <summary>
    /// This is smoothstep: 0, 0.5 and 1 map to themselves, with zero slope at both ends.
    /// </summary>
    static float Smooth(float t) => t * t * (3f - 2f * t);

    void BeginHandoff(int j, Quaternion from)
    {
        _from[j] = from;
        _handAt[j] = Time.time;
        // A bone already being handed restarts from the new pose without being counted twice in
        // _handing.
        if (_hand[j])
            return;
        _hand[j] = true;
        _handing++;
    }

    // Blends each handed bone from its starting pose to the pose it now
    // holds, and lets go once HandoffSeconds have passed.
    void Handoff(float now)
    {
        if (_handing == 0)
            return;
        for (var j = 0; j < ClipRig.Count; j++)
        {
            if (!_hand[j])
                continue;
            var t = Mathf.Clamp01((now - _handAt[j]) / HandoffSeconds);
            var bone = _bone[j];
            if (bone == null || bone.WasCollected || t >= 1f)
            {
                _hand[j] = false;
                _handing--;
            }
            else
                bone.localRotation = Quaternion.Slerp(_from[j], bone.localRotation, Smooth(t));
        }
    }

    void Pose(Track track, float time, float envelope)
    {
        track.Clip.Evaluate(time, track.Loop, _turn, out var hips);
        var body = _root.rotation;
        var joints = track.Clip.Joints;
        for (var j = 0; j < joints; j++)
        {
            var turn = _turn[j];
            // This undoes the capture formula in Capture (turn = body⁻¹ · bone · base⁻¹), so a
            // captured clip replays the same world rotations on the body it was taken from.
            _clipWorld[j] = body * new Quaternion(turn.X, turn.Y, turn.Z, turn.W) * _base[j];
        }
        // A root the mask drives wins every joint below it; the rest
        // compose end to end through the bones as they stand, so every chain
        // keeps the full modelled length.
        var full = track.Mask[0] > 0f;
        for (var j = 0; j < joints; j++)
        {
            var weight = track.Mask[j] * track.Weight * envelope
                       * (track.UsesWeights ? track.Weights[j] : 1f);
            if (weight <= 0f)
                continue;
            var bone = _bone[j];
            // A bone the body no longer has is no chain to extend.
            if (bone == null || bone.WasCollected)
                continue;
            Quaternion rotation;
            if (full)
                rotation = _clipWorld[j];
            else
            {
                var parent = ClipRig.Parent[j];
                // Unbound ancestors are walked past; a joint with none bound above it is skipped.
                while (parent >= 0 && _bone[parent] == null)
                    parent = ClipRig.Parent[parent];
                if (parent < 0)
                    continue;
                // Only the clip's turn from the nearest bound ancestor to this joint is applied,
                // on top of that ancestor's rotation as it stands now. Joints are visited in index
                // order, so this relies on a parent's index coming before its child's.
                rotation = _bone[parent].rotation * Quaternion.Inverse(_clipWorld[parent]) * _clipWorld[j];
            }
            // Below full weight this slerps from whatever earlier tracks left this frame, so
            // tracks later in _activeTracks layer over earlier ones.
            bone.rotation = weight >= 1f ? rotation : Quaternion.Slerp(bone.rotation, rotation, weight);
            if (j == 0)
            {
                var legScale = _legHeight / ClipRig.LegHeight;
                // This is the hip's rest plus the clip's hip offset, scaled from the canonical leg
                // height to this body's, then placed in the root's space.
                var hip = _root.TransformPoint(_restHip + new Vector3(hips.X, hips.Y, hips.Z) * legScale);
                bone.position = weight >= 1f ? hip : Vector3.Lerp(bone.position, hip, weight);
            }
        }
    }

    sealed class Track
    {
        internal JointClip Clip;
        internal float Start;
        internal float Weight;
        internal readonly float[] Mask = new float[ClipRig.Count];
        internal float Began;
        internal float FadeIn;
        internal float FadeOut;
        internal float Ending;
        internal bool Loop;
        internal bool Fading;
        internal int Generation;
        /// <summary>Whether the recording was told this track started (ReportStart).</summary>
        internal bool Reported;
        internal float[] Weights;
        internal bool UsesWeights;
    }
}
