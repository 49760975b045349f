// Stand-in for UnityEngine.Animation (the legacy animation component), written from ForgeCore's callers.
namespace UnityEngine;

public class Animation : Behaviour
{
    public Animation(nint pointer) : base(pointer)
    {
    }

    public Animation() : base(0)
    {
    }
}
