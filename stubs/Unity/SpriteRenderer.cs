// Stand-in for Unity's SpriteRenderer, written from ForgeCore's callers.
namespace UnityEngine;

public class SpriteRenderer : Renderer
{
    public SpriteRenderer(nint pointer) : base(pointer)
    {
    }

    public SpriteRenderer() : base(0)
    {
    }

    public Sprite sprite { get; set; }

    public Color color { get; set; } = Color.white;

    public SpriteDrawMode drawMode { get; set; }

    /// <summary>The drawn size in local units, for the sliced and tiled modes.</summary>
    public Vector2 size { get; set; }

    /// <summary>The sprite's box (or, sliced or tiled, the size around its centre), moved into the world.</summary>
    internal override Bounds WorldBounds()
    {
        if (sprite == null)
            return base.WorldBounds();
        var local = drawMode == SpriteDrawMode.Simple
            ? sprite.bounds
            : new Bounds(Vector3.zero, new Vector3(size.x, size.y, 0f));
        return Transformed(local, transform.localToWorldMatrix);
    }
}
