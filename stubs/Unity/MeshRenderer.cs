// Stand-in for Unity's MeshRenderer, written from ForgeCore's callers.
namespace UnityEngine;

public class MeshRenderer : Renderer
{
    public MeshRenderer(nint pointer) : base(pointer)
    {
    }

    public MeshRenderer() : base(0)
    {
    }

    /// <summary>The mesh filter's mesh bounds, moved into the world.</summary>
    internal override Bounds WorldBounds()
    {
        var filter = GetComponent<MeshFilter>();
        return filter == null || filter.sharedMesh == null
            ? base.WorldBounds()
            : Transformed(filter.sharedMesh.bounds, transform.localToWorldMatrix);
    }
}
