// Stand-in for Unity's TextCore.FaceInfo, written from ForgeCore's callers.
namespace UnityEngine.TextCore;

public struct FaceInfo
{
    public float pointSize { get; set; }

    public float capLine { get; set; }

    public float ascentLine { get; set; }

    public float descentLine { get; set; }
}
