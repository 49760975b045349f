// Stand-in for Unity's RuntimeAnimatorController, written from ForgeCore's callers.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class RuntimeAnimatorController : Object
{
    public RuntimeAnimatorController(nint pointer) : base(pointer)
    {
    }

    public RuntimeAnimatorController() : base(0)
    {
    }

    public Il2CppReferenceArray<AnimationClip> animationClips { get; set; } = new(0);
}
