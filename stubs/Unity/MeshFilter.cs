// Stand-in for Unity's MeshFilter, written from ForgeCore's callers.
namespace UnityEngine;

public class MeshFilter : Component
{
    public MeshFilter(nint pointer) : base(pointer)
    {
    }

    public MeshFilter() : base(0)
    {
    }

    public Mesh sharedMesh { get; set; }
}
