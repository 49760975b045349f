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
}
