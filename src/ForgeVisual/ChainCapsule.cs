using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

/// <summary>A capsule on a bone: its two ends and its radius.</summary>
public readonly struct ChainCapsule
{
    /// <summary>
    /// Values are stored as given; Radius is not checked, and A equal to B describes a sphere.
    /// </summary>
    public ChainCapsule(Transform bone, Vector3 a, Vector3 b, float radius)
    {
        Bone = bone;
        A = a;
        B = b;
        Radius = radius;
    }

    public Transform Bone { get; }
    public Vector3 A { get; }
    public Vector3 B { get; }
    public float Radius { get; }
}
