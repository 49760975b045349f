// Stand-in for Unity's Light, written from ForgeCore's callers.
namespace UnityEngine;

public class Light : Behaviour
{
    public Light(nint pointer) : base(pointer)
    {
    }

    public Light() : base(0)
    {
    }

    public LightType type { get; set; } = LightType.Point;

    public LightShadows shadows { get; set; }

    public int cullingMask { get; set; } = -1;

    public float intensity { get; set; } = 1f;
}
