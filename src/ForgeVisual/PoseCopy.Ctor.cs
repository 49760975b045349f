using System;
using UnityEngine;

using NumericsVector3 = System.Numerics.Vector3;

namespace ForgeVisual;

public sealed partial class PoseCopy
{
    // Keeps what Create found, the pointers the per-frame engine calls use, and, where the target
    // measured its fingers, the fit of both hands on the model's own finger bones.
    private PoseCopy(Transform body, UnityEngine.Animator animator, PoseTarget target, Transform[] source,
        int[] active, UnityEngine.Quaternion[] corrections, NumericsVector3 rootRest, float ratio, float scale,
        PoseReach[] reach, float[] limb, bool bySight)
    {
        _body = body;
        _animator = animator;
        _target = target;
        _source = source;
        _active = active;
        _rootRest = rootRest;
        _ratio = ratio;
        Scale = scale;
        _reach = reach;
        _limb = limb;
        _bySight = bySight;
        Turn = Quaternion.identity;
        _turned = new UnityEngine.Quaternion[target.Links.Count];
        _holding = -1;
        _other = -1;
        _bodyAt = body.Pointer;
        _rootAt = target.Root.Pointer;
        _sourceAt = new nint[source.Length];
        for (var i = 0; i < source.Length; i++) _sourceAt[i] = source[i] != null ? source[i].Pointer : 0;
        var bones = target.Bones;
        _boneAt = new nint[bones.Length];
        for (var i = 0; i < bones.Length; i++) _boneAt[i] = bones[i] != null ? bones[i].Pointer : 0;
        _correctionN = new System.Numerics.Quaternion[corrections.Length];
        for (var i = 0; i < corrections.Length; i++) _correctionN[i] = BodyConvert.N(corrections[i]);
        if (animator != null)
        {
            _animatorAt = animator.Pointer;
            _culling = animator.cullingMode;
        }
        // A copy followed by sight starts unseen and is woken as its model comes into view; any
        // other is shown from the start, so its body animates even while the body is not drawn.
        _shown = !bySight;
        if (_shown && animator != null) animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        if (target.Fingers is not null)
        {
            _fitLeft = Hand(0);
            _fitRight = Hand(15);
        }

        FingerSkin.Hand Hand(int first)
        {
            var (gap, span, link) = target.Fingers.Value;
            var hand = new Transform[15];
            for (var i = 0; i < 15; i++)
                hand[i] = link[first + i] >= 0 ? bones[link[first + i]] : null;
            return new FingerSkin.Hand(hand, gap[first..(first + 15)], span[first..(first + 15)]);
        }
    }
}
