using System;
using UnityEngine;
using NVector3 = System.Numerics.Vector3;
using NQuaternion = System.Numerics.Quaternion;

namespace ForgeVisual;

/// <summary>
/// The finger joints of both hands (thirty, numbered from HumanBodyBones.LeftThumbProximal on),
/// read off a skinned mesh, and the fit that leans a hand's fingers by the gaps measured on it
/// (<see cref="FingerFit"/>).
/// </summary>
internal static class FingerSkin
{
    private const int FirstFinger = (int)BodyBone.LeftThumbProximal;

    /// <summary>Set once a fit has failed: from then on no fingers are fitted.</summary>
    internal static bool Off { get; private set; }

    /// <summary>A point that is not one: marks a joint with nothing ahead to measure along.</summary>
    internal static readonly NVector3 None = new(float.NaN, float.NaN, float.NaN);

    /// <summary>The finger joint a bone is, 0 to 29 (left thumb proximal to right little distal),
    /// or -1 for a bone that is not a finger's.</summary>
    internal static int Joint(BodyBone bone)
    {
        var joint = (int)bone - FirstFinger;
        return joint >= 0 && joint < 30 ? joint : -1;
    }

    /// <summary>The mesh's vertices carried by <paramref name="toRoot"/>, each with the bone that
    /// weighs most on it; null (said once) when the mesh cannot be read or carries no weights.</summary>
    internal static (NVector3[], int[])? Read(Mesh mesh, Matrix4x4 toRoot, string label)
    {
        if (mesh == null || !mesh.isReadable)
        {
            Refuse(label, "its mesh cannot be read");
            return null;
        }
        var vertices = mesh.vertices;
        var weights = mesh.boneWeights;
        if (vertices == null || weights == null || vertices.Length == 0 || weights.Length != vertices.Length)
        {
            Refuse(label, "its mesh carries no bone weights");
            return null;
        }
        var points = new NVector3[vertices.Length];
        var bones = new int[vertices.Length];
        for (var i = 0; i < vertices.Length; i++)
        {
            var at = toRoot.MultiplyPoint3x4(vertices[i]);
            points[i] = new NVector3(at.x, at.y, at.z);
            // The heaviest of the four weights; none at all gives no bone.
            var w = weights[i];
            var bone = w.boneIndex0;
            var most = w.weight0;
            if (w.weight1 > most) { bone = w.boneIndex1; most = w.weight1; }
            if (w.weight2 > most) { bone = w.boneIndex2; most = w.weight2; }
            if (w.weight3 > most) { bone = w.boneIndex3; most = w.weight3; }
            bones[i] = most > 0f ? bone : -1;
        }
        return (points, bones);
    }

    /// <summary>
    /// Whether the width ratios measured on the joints read can be fitted: every joint read that
    /// has a reference (<see cref="FingerFit.Fits"/>) needs a finite ratio above 0. A refusal is
    /// said once, naming the first joint that could not be measured.
    /// </summary>
    internal static bool Say(float[] ratios, bool[] read, string label)
    {
        var any = false;
        for (var j = 0; j < 30; j++)
        {
            if (!read[j] || !FingerFit.Fits(j % 15)) continue;
            if (!(ratios[j] > 0f) || !float.IsFinite(ratios[j]))
            {
                Refuse(label, "its finger " + (BodyBone)(FirstFinger + j) + " could not be measured on the mesh");
                return false;
            }
            any = true;
        }
        if (!any) Refuse(label, "no finger joint it wears could be measured");
        return any;
    }

    private static void Refuse(string label, string why) =>
        Plugin.Logger.ErrorOnce("visual-fingers-not-fitted",
            "ForgeVisual " + label + ": " + why + "; its fingers keep the game's pose without a fit.");

    /// <summary>One hand's fifteen finger bones (thumb, index, middle, ring, little; three each),
    /// with the gap and the span measured for each joint.</summary>
    internal sealed class Hand
    {
        private readonly Transform[] _bones;
        private readonly float[] _gap;
        private readonly float[] _span;
        private readonly NVector3[] _at = new NVector3[15];
        private readonly NQuaternion[] _turn = new NQuaternion[15];
        private readonly NVector3[] _lever = new NVector3[15];
        private readonly NVector3[] _normal = new NVector3[15];
        private readonly float[] _scaled = new float[15];
        private readonly NQuaternion[] _local = new NQuaternion[3];

        internal Hand(Transform[] bones, float[] gap, float[] span)
        {
            _bones = bones;
            _gap = gap;
            _span = span;
        }

        /// <summary>Leans the fingers, as they stand now, by their gaps times
        /// <paramref name="weight"/>. A hand missing a bone is left alone.</summary>
        internal void Fit(float weight)
        {
            if (Off) return;
            try
            {
                for (var i = 0; i < 15; i++)
                {
                    var bone = _bones[i];
                    if (bone == null) return;
                    var p = bone.position;
                    var r = bone.rotation;
                    _at[i] = new NVector3(p.x, p.y, p.z);
                    _turn[i] = new NQuaternion(r.x, r.y, r.z, r.w);
                    _scaled[i] = _gap[i] * weight;
                }
                if (!FingerFit.Pads(_at, _turn, _span, _lever, _normal)) return;
                for (var finger = 0; finger < 5; finger++)
                {
                    var first = finger * 3;
                    var parent = _bones[first].parent;
                    var parentTurn = parent != null ? parent.rotation : Quaternion.identity;
                    FingerFit.Reach(_at.AsSpan(first, 3), _turn.AsSpan(first, 3),
                        new NQuaternion(parentTurn.x, parentTurn.y, parentTurn.z, parentTurn.w),
                        _lever.AsSpan(first, 3), _normal.AsSpan(first, 3), _scaled.AsSpan(first, 3), 0, _local);
                    for (var d = 0; d < 3; d++)
                    {
                        var q = _local[d];
                        _bones[first + d].localRotation = new Quaternion(q.X, q.Y, q.Z, q.W);
                    }
                }
            }
            catch (Exception ex)
            {
                Off = true;
                Plugin.Logger.ErrorOnce("visual-finger-fit-failed", "ForgeVisual finger fit failed and is off from now on: " + ex);
            }
        }
    }
}
