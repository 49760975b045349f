// Stand-in for Unity's TextAsset, written from ForgeCore's callers.
namespace UnityEngine;

public class TextAsset : Object
{
    public TextAsset(nint pointer) : base(pointer)
    {
    }

    public TextAsset() : base(0)
    {
    }

    public string text { get; set; } = "";
}
