// Stand-in for Unity's TrailRenderer, written from ForgeCore's callers (only its type is asked for).
namespace UnityEngine;

public class TrailRenderer : Renderer
{
    public TrailRenderer(nint pointer) : base(pointer)
    {
    }

    public TrailRenderer() : base(0)
    {
    }
}
