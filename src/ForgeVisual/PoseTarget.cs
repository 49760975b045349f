using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeVisual;

/// <summary>A model worked out once, to copy a pose onto: which of its bones answers to which
/// link, and where its own bind pose stands each of them. The mapping is by name, done one time,
/// so a frame only pays for applying it. Handed to <see cref="PoseCopy"/>.</summary>
public sealed class PoseTarget
{
    /// <summary>
    /// Indexed by link; an optional link the model lacks leaves null here.
    /// </summary>
    readonly UnityEngine.Transform[] _bones;
    // The rest each bone started with: what to put back the moment the copy ends.
    readonly UnityEngine.Vector3[] _restPosition;
    readonly UnityEngine.Quaternion[] _restRotation;

    public int HoldsIn { get; internal set; } = -1;

    /// <param name="unframe">Per bone: what to multiply a solved orientation by to recover the bone's
    /// own local rotation - see <see cref="PoseSolver.Unframe"/>, which is what fills this.</param>
    private PoseTarget(UnityEngine.Transform root, SkinnedMeshRenderer skin,
        IReadOnlyList<PoseLink> links, IReadOnlyList<PoseReach> reach, UnityEngine.Transform[] bones,
        bool[] skipped, System.Numerics.Quaternion[] unframe, System.Numerics.Vector3[] restAt, float headHeight)
    {
        Root = root;
        Skin = skin;
        Reach = reach;
        RestAt = restAt;
        RootRest = restAt[0];
        Skipped = skipped;
        HeadHeight = headHeight;
        Links = links;
        _bones = bones;
        Unframe = unframe;
        _restPosition = new UnityEngine.Vector3[bones.Length];
        _restRotation = new UnityEngine.Quaternion[bones.Length];
        // The rest pose is whatever the bones hold when Read runs, not the bind pose, so a target
        // read mid-pose restores that pose.
        for (var i = 0; i < bones.Length; i++)
            if (bones[i] != null)
            {
                _restPosition[i] = bones[i].localPosition;
                _restRotation[i] = bones[i].localRotation;
            }
    }

    // Indexed by link, as worked out by PoseSolver.Skipped from the optional links this model
    // left out.
    internal bool[] Skipped { get; }

    public UnityEngine.Transform Root { get; }
    internal SkinnedMeshRenderer Skin { get; }
    public float HeadHeight { get; }
    public IReadOnlyList<PoseLink> Links { get; }
    public IReadOnlyList<PoseReach> Reach { get; }

    /// <summary>The copy this instance's pose is currently reported into, if any. Cleared through
    /// <see cref="Rest"/>.</summary>
    internal PoseCopy Reported { get; set; }

    /// <summary>Per link, what turns a solved orientation into the bone's own local rotation -
    /// see <see cref="PoseSolver.Unframe"/>. Aligned with <see cref="Links"/>.</summary>
    internal System.Numerics.Quaternion[] Unframe { get; }

    /// <summary>Where the first link's bone stands at its binding, relative to the root.</summary>
    internal System.Numerics.Vector3 RootRest { get; }

    /// <summary>Where every mapped bone stands at its binding, relative to the root, bone for bone
    /// with <see cref="Links"/>.</summary>
    internal System.Numerics.Vector3[] RestAt { get; }

    /// <summary>
    /// Null for an optional link the model lacks.
    /// </summary>
    public UnityEngine.Transform Bone(int link) => _bones[link];

    internal UnityEngine.Transform[] Bones => _bones;

    /// <summary>Put the model back the way the copy found it. Called whenever the copy ends, so
    /// a model is not left arranged into someone else's pose.</summary>
    public void Rest()
    {
        // Report first, while the bones still hold this copy's pose.
        Reported?.Unreport();

        // Bones that are gone or collected are skipped.
        for (var i = 0; i < _bones.Length; i++)
        {
            // != null catches a destroyed Unity object, and WasCollected a wrapper whose native
            // object is already gone.
            if (_bones[i] != null && !_bones[i].WasCollected)
            {
                _bones[i].localPosition = _restPosition[i];
                _bones[i].localRotation = _restRotation[i];
            }
        }
    }

    /// <summary>Null, having logged why, when there is nothing usable to put the pose on: wrong
    /// links, a model without bind poses, or a link the model lacks.</summary>
    internal static PoseTarget Read(UnityEngine.Transform root, SkinnedMeshRenderer skin,
        IReadOnlyList<PoseLink> links, string label, IReadOnlyList<PoseReach> reach = null)
    {
        // The links themselves are checked before touching the model.
        var problem = PoseSolver.Validate(links);
        if (problem != null) { Error(label, "the links are wrong: " + problem); return null; }

        var source = skin.bones;
        Mesh mesh = skin.sharedMesh;
        var poses = mesh != null ? mesh.bindposes : null;
        // Bind poses are looked up by bone index, so both arrays must have the same length.
        if (source == null || poses == null || poses.Length != source.Length)
        { Error(label, "the model has no bind poses"); return null; }

        // Names compare ordinally; when two bones share a name, TryAdd keeps the first.
        var named = new Dictionary<string, int>(System.StringComparer.Ordinal);
        for (var i = 0; i < source.Length; i++)
            if (source[i] != null) named.TryAdd(source[i].name, i);

        // bindpose is the model's bone-to-skin matrix; this carries the skin's own local space
        // into the root's, so every offset below is relative to the root.
        var toRoot = root.worldToLocalMatrix * ((Component)skin).transform.localToWorldMatrix;
        var bones = new UnityEngine.Transform[links.Count];
        var offset = new System.Numerics.Vector3[links.Count];
        var rotations = new System.Numerics.Quaternion[links.Count];
        var boundTo = new int[links.Count];
        var missing = "";
        var optional = new bool[links.Count];
        for (var i = 0; i < links.Count; i++)
        {
            boundTo[i] = -1;
            // A missing optional link is marked and passed over. Missing required links are
            // gathered so that one message names them all.
            if (!named.TryGetValue(links[i].Model, out var index))
            { if (links[i].Optional) optional[i] = true; else missing += (missing.Length > 0 ? ", " : "") + links[i].Model; continue; }

            // The inverse bind pose places the bone in skin space at binding, and toRoot carries
            // that into root space. Column 3 gives its position and rotation gives its
            // orientation.
            var m = toRoot * poses[index].inverse;
            boundTo[i] = index;
            bones[i] = source[index];
            offset[i] = BodyConvert.N((UnityEngine.Vector3)m.GetColumn(3));
            rotations[i] = BodyConvert.N(m.rotation);
        }
        if (missing.Length > 0)
        { Error(label, "the model lacks the bones " + missing); return null; }

        // Height of the Head link at binding. It is 0 when there is no Head link, and if there are
        // several, the last one wins.
        float headHeight = 0f;
        for (var i = 0; i < links.Count; i++)
            if (links[i].Body == BodyBone.Head) headHeight = offset[i].Y;

        // Reach defaults to an empty list, never null.
        return new PoseTarget(root, skin, links, reach ?? System.Array.Empty<PoseReach>(),
            bones, PoseSolver.Skipped(links, optional), PoseSolver.Unframe(links, offset, rotations),
            offset, headHeight)
        { Fingers = FingerSkins(links, boundTo, offset, mesh, toRoot, label) };
    }

    /// <summary>Per finger joint: the gap the fit leans it by, its span and the link answering for it;
    /// null when the model has no finger links or the fit could not be made.</summary>
    internal (float[] gaps, float[] spans, int[] links)? Fingers { get; private init; }

    private static (float[] gaps, float[] spans, int[] links)? FingerSkins(
        IReadOnlyList<PoseLink> links, int[] skinOf, System.Numerics.Vector3[] position,
        Mesh mesh, Matrix4x4 toRoot, string label)
    {
        var joints = new List<int>();

        // Linear scan for the link bound to finger joint j, or -1 if there is none.
        int LinkOf(int j)
        {
            for (var i = 0; i < joints.Count; i++)
                if (FingerSkin.Joint(links[joints[i]].Body) == j) return joints[i];
            return -1;
        }

        // Only links bound to a bone whose body maps to a finger joint.
        for (var i = 0; i < links.Count; i++)
            if (skinOf[i] >= 0 && FingerSkin.Joint(links[i].Body) >= 0) joints.Add(i);
        // No finger links: Fingers stays null.
        if (joints.Count == 0) return null;
        var bind = FingerSkin.Read(mesh, toRoot, label);
        if (bind is null) return null;
        var (bindPoints, bindBones) = bind.Value;
        var n = joints.Count;
        var bindBone = new int[n];
        var at = new System.Numerics.Vector3[n]; var along = new System.Numerics.Vector3[n]; var next = new System.Numerics.Vector3[n];
        for (var i = 0; i < n; i++)
        {
            var link = joints[i];
            var fingerLink = links[link];
            var joint = FingerSkin.Joint(fingerLink.Body);
            bindBone[i] = skinOf[link];
            at[i] = position[link];
            // The next finger link along the chain, if there is one, and the direction from the
            // one before it.
            var ahead = joint % 3 < 2 ? LinkOf(joint + 1) : -1;
            var behind = joint % 3 > 0 ? LinkOf(joint - 1) : -1;
            // FingerSkin.None marks a joint with no link ahead; along stays zero for a chain's
            // first joint.
            next[i] = ahead >= 0 ? position[ahead] : FingerSkin.None;
            along[i] = behind >= 0 ? position[link] - position[behind] : System.Numerics.Vector3.Zero;
        }

        var radius = new float[n]; var length = new float[n];
        FingerFit.Measure(bindPoints, bindBones, bindBone, at, next, along, radius, length);
        // Joint indices run 0..29, and j % 15 folds both halves onto the same 15 entries for
        // OwnRatio and Gap. Joints never read keep -1 in jointLink and 0 everywhere else.
        var ratios = new float[30]; var read = new bool[30];
        var radii = new float[30]; var spans = new float[30]; var jointLink = new int[30];
        System.Array.Fill(jointLink, -1);
        for (var i = 0; i < n; i++)
        {
            var joint = FingerSkin.Joint(links[joints[i]].Body);
            read[joint] = true;
            (radii[joint], spans[joint], jointLink[joint]) =
                (radius[i], length[i], joints[i]);
            ratios[joint] = FingerFit.OwnRatio(joint % 15, radius[i], length[i]);
        }
        // If Say rejects the ratios, the model gets no finger fit, but the target is still made.
        if (!FingerSkin.Say(ratios, read, label)) return null;
        var gaps = new float[30];
        for (var j = 0; j < 30; j++) gaps[j] = FingerFit.Gap(j % 15, radii[j], ratios[j]);
        return (gaps, spans, jointLink);
    }

    /// <summary>The one way a pose copy fails to start, said once here so every caller's own
    /// label carries it rather than each of them repeating the same sentence around it.</summary>
    internal static void Error(string label, string why) =>
        Plugin.Logger.ErrorOnce("visual-pose-copy-model-does-not-follow",
            "ForgeVisual pose copy " + label + ": " + why + "; the model does not follow the body.");
}
