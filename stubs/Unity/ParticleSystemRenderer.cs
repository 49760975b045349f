// Stand-in for Unity's ParticleSystemRenderer, written from ForgeCore's callers.
namespace UnityEngine;

public class ParticleSystemRenderer : Renderer
{
    public ParticleSystemRenderer(nint pointer) : base(pointer)
    {
    }

    public ParticleSystemRenderer() : base(0)
    {
    }
}
