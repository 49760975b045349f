using System;
using System.Collections.Generic;
using Agents;
using ForgeCore;
using Player;
using UnityEngine;

namespace ForgeVisual;

// A retargeted clip, animated every frame: the rig is sampled and each of its bones is copied onto the
// game bone with the same name.
public sealed class BodyClipRig
{
    private BodyClipRig(Transform root, GameObject animated, Transform[] bones)
    {
        Root = root;
        Animated = animated;
        Bones = bones;
    }

    public Transform Root { get; }
    public GameObject Animated { get; }
    public IReadOnlyList<Transform> Bones { get; }

    /// <summary>
    /// Exact-name linear search that returns the first match.
    /// </summary>
    public Transform Bone(string name)
    {
        for (var i = 0; i < Bones.Count; i++) if (Bones[i].name == name) return Bones[i];
        return null;
    }

    /// <summary>
    /// Bones[0] is always the root bone, followed by every descendant, inactive ones too. Returns
    /// null, logged once, when the rig lacks that bone.
    /// </summary>
    internal static BodyClipRig Create(Transform root, GameObject animated, string rootBone, string label)
    {
        var spine = Models.Find(animated.transform, rootBone);
        if (spine == null)
        {
            Plugin.Logger.ErrorOnce("visual-body-clip-rig-has-no-bone",
                "ForgeVisual body clip rig " + label + " has no bone " + rootBone + "; it plays nothing.");
            return null;
        }

        var bones = new List<Transform> { spine };
        foreach (var t in spine.GetComponentsInChildren<Transform>(true))
            if (t != spine) bones.Add(t);
        return new BodyClipRig(root, animated, bones.ToArray());
    }
}

public sealed class BodyClipOptions
{
    public bool FirstPersonHead { get; set; }

    public IReadOnlyList<string> FirstPersonSkip { get; set; }

    // Holds the game's inverse kinematics while the body is posed.
    public bool PauseIk { get; set; } = true;

    public string Label { get; set; }
}

public sealed class BodyClip
{
    private readonly PlayerAgent _agent;
    private readonly BodyClipRig _rig;
    private readonly bool _local;
    private readonly Transform[] _game;          // the game's copy of each rig bone, by index; null is unmatched
    private readonly IkPause _ik;
    private readonly OwnBodyOptions _view;
    private OwnBodyView _own;
    private bool _posing;
    private bool _firstPerson;

    private BodyClip(PlayerAgent agent, BodyClipRig rig, bool local, Transform[] game, IkPause ik, OwnBodyOptions view)
    {
        _agent = agent;
        _rig = rig;
        _local = local;
        _game = game;
        _ik = ik;
        _view = view;
        // Counts matched bones, including slot 0, which always holds the hips.
        foreach (var t in game) if (t != null) Matched++;
    }

    public int Matched { get; }
    public bool Posing => _posing;

    /// <summary>
    /// Returns null when the body has no hips, and then nothing can be driven.
    /// </summary>
    internal static BodyClip Bind(PlayerAgent agent, BodyClipRig rig, BodyClipOptions options)
    {
        var label = options.Label ?? "player " + agent.Owner?.Lookup;
        var animator = agent.AnimatorBody;
        var game = animator != null ? animator.GetBoneTransform(HumanBodyBones.Hips) : null;
        if (game == null)
        {
            Plugin.Logger.ErrorOnce("visual-body-clip-players-body",
                "ForgeVisual body clip " + label + ": the player's body has no hips; no clip plays on it.");
            return null;
        }

        // By name, never by position: a rig and a game body are two skeletons. One pass, then a lookup per bone.
        var byName = new Dictionary<string, Transform>(StringComparer.Ordinal);
        // TryAdd keeps the first bone of a repeated name in hierarchy order.
        foreach (var t in game.GetComponentsInChildren<Transform>(true)) byName.TryAdd(t.name, t);

        var bones = rig.Bones;
        var map = new Transform[bones.Count];
        for (var i = 0; i < bones.Count; i++)
            if (byName.TryGetValue(bones[i].name, out var g))
                map[i] = g;
        // Overrides any name match for slot 0.
        map[0] = game;   // the rig's root bone drives the game's hips

        var local = BodyConvert.IsLocal(agent);
        return new BodyClip(agent, rig, local, map,
            options.PauseIk ? IkPause.Of(agent, null) : IkPause.None,
            new OwnBodyOptions { HeadAndArms = false, KeepHead = !options.FirstPersonHead, Skip = options.FirstPersonSkip });
    }

    // A full-weight hold, released by Stop.
    private static readonly float[] Whole = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(1f, ClipRig.Count));

    // Sample the clip at an arbitrary time and put the body there. The first pose holds the inverse
    // kinematics until Stop.
    public bool Pose(AnimationClip clip, float time, Vector3 position, Quaternion rotation)
    {
        // Returns false without posing or holding the kinematics once the agent or the rig root is
        // gone.
        if (((UnityEngine.Object)_agent).WasCollected || _rig.Root == null || _rig.Root.WasCollected) return false;
        if (!_posing) Pause();

        // Placing the rig root before sampling makes the sampled root land at the requested world
        // pose.
        _rig.Root.SetPositionAndRotation(position, rotation);
        clip.SampleAnimation(_rig.Animated, time);

        var bones = _rig.Bones;
        var game = _game[0];
        // Only the root gets a world pose. Other bones copy local rotation alone, so the game body
        // keeps its own bone lengths. Unmatched slots are skipped.
        if (game != null && !game.WasCollected) game.SetPositionAndRotation(bones[0].position, bones[0].rotation);
        for (var i = 1; i < bones.Count; i++)
        {
            var g = _game[i];
            if (g != null) g.localRotation = bones[i].localRotation;
        }
        return true;
    }

    public void Stop()
    {
        // Leaves first person even when not posing. The kinematics are released only if Pose held
        // them.
        FirstPerson(false);
        if (!_posing) return;
        _posing = false;
        _ik.Release();
    }

    public void FirstPerson(bool on, Camera camera = null)
    {
        // Only the local player's body gets a first-person view. Repeating the current state does
        // nothing.
        if (!_local || on == _firstPerson) return;
        _firstPerson = on;
        if (!on) { _own?.Dispose(); _own = null; return; }
        _view.Camera = camera;
        _own = new OwnBodyView(_agent, _view);
    }

    private void Pause() { _posing = true; _ik.Hold(Whole); }
}
