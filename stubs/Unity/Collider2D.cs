// Stand-in for Unity's Collider2D, written from ForgeCore's callers.
namespace UnityEngine;

public class Collider2D : Behaviour
{
    public Collider2D(nint pointer) : base(pointer)
    {
    }

    public Collider2D() : base(0)
    {
    }
}
