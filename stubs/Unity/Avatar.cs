// Stand-in for Unity's Avatar, written from ForgeCore's callers.
namespace UnityEngine;

public class Avatar : Object
{
    public Avatar(nint pointer) : base(pointer)
    {
    }

    public Avatar() : base(0)
    {
    }

    public bool isHuman { get; set; }
}
