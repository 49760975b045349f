// Stand-in for Unity's Font, written from ForgeCore's callers (a font file from a bundle; nothing is read from it).
namespace UnityEngine;

public class Font : Object
{
    public Font(nint pointer) : base(pointer)
    {
    }

    public Font() : base(0)
    {
    }
}
