using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// The Unity side of bone chains: each frame every chain hung here is stepped from its root
/// bone's pose (<see cref="ChainState.Update"/>), and its bones, one strand from the root on, are
/// turned so each points at the node that hangs from it.
/// </summary>
internal static class Chains
{
    private static readonly List<Chain> Live = new();

    /// <summary>Hangs a chain on a strand of bones: bone 0 is the root (node 0), bone k carries
    /// node k.</summary>
    internal static void Add(Transform[] bones, ChainState state)
    {
        if (bones == null || bones.Length != state.Count || bones.Length < 2)
            throw new ArgumentException("A chain needs one bone per node, a root and at least one link.", nameof(bones));
        Live.Add(new Chain(bones, state));
    }

    internal static void TickAll()
    {
        if (Live.Count == 0) return;
        double now = ForgeCore.Frame.GameTime;
        // Backwards, so a chain whose bones are gone drops out without skipping the next.
        for (int i = Live.Count - 1; i >= 0; i--)
        {
            if (!Live[i].Step(now)) Live.RemoveAt(i);
        }
    }

    private sealed class Chain
    {
        private readonly Transform[] _bones;
        private readonly ChainState _state;
        private readonly double[] _anchor = new double[16];
        private readonly double[] _body = new double[3];

        internal Chain(Transform[] bones, ChainState state)
        {
            _bones = bones;
            _state = state;
        }

        // False once a bone is gone.
        internal bool Step(double now)
        {
            foreach (Transform bone in _bones)
                if (ForgeCore.NativeObjects.Gone(bone)) return false;
            Matrix4x4 m = _bones[0].localToWorldMatrix;
            // Column-major, as ChainState.Pose reads it: the position in 12..14.
            for (int c = 0; c < 4; c++)
                for (int r = 0; r < 4; r++)
                    _anchor[c * 4 + r] = m[r, c];
            _body[0] = _anchor[12];
            _body[1] = _anchor[13];
            _body[2] = _anchor[14];
            _state.Update(now, _anchor, _body);
            double[] nodes = _state.Nodes;
            for (int k = 1; k < _bones.Length; k++)
            {
                Transform from = _bones[k - 1];
                Vector3 target = new((float)nodes[k * 3], (float)nodes[k * 3 + 1], (float)nodes[k * 3 + 2]);
                Vector3 now3 = _bones[k].position - from.position;
                Vector3 want = target - from.position;
                if (now3.sqrMagnitude > 1e-12f && want.sqrMagnitude > 1e-12f)
                    from.rotation = Quaternion.FromToRotation(now3, want) * from.rotation;
            }
            return true;
        }
    }
}
