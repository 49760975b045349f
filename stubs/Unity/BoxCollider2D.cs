// Stand-in for Unity's BoxCollider2D, written from ForgeCore's callers (menu click boxes: size and offset held).
namespace UnityEngine;

public class BoxCollider2D : Collider2D
{
    public BoxCollider2D(nint pointer) : base(pointer)
    {
    }

    public BoxCollider2D() : base(0)
    {
    }

    public Vector2 size { get; set; } = new(1f, 1f);

    public Vector2 offset { get; set; }

    /// <summary>The box's world-space bounds: its four corners (offset, size) through its transform.</summary>
    public Bounds bounds
    {
        get
        {
            var half = size / 2f;
            var world = new Bounds(transform.TransformPoint(new Vector3(offset.x, offset.y, 0f)), Vector3.zero);
            world.Encapsulate(transform.TransformPoint(new Vector3(offset.x - half.x, offset.y - half.y, 0f)));
            world.Encapsulate(transform.TransformPoint(new Vector3(offset.x + half.x, offset.y - half.y, 0f)));
            world.Encapsulate(transform.TransformPoint(new Vector3(offset.x - half.x, offset.y + half.y, 0f)));
            world.Encapsulate(transform.TransformPoint(new Vector3(offset.x + half.x, offset.y + half.y, 0f)));
            return world;
        }
    }
}
