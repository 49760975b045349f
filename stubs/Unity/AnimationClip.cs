// Stand-in for Unity's AnimationClip, written from ForgeCore's callers: a named length; sampling moves nothing.
namespace UnityEngine;

public class AnimationClip : Object
{
    public AnimationClip(nint pointer) : base(pointer)
    {
    }

    public AnimationClip() : base(0)
    {
    }

    public float length { get; set; }

    public bool humanMotion { get; set; }

    /// <summary>Poses the object at the time; there are no curves here, so nothing moves.</summary>
    public void SampleAnimation(GameObject go, float time)
    {
    }
}
