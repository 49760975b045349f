// Stand-in for Unity's AnimatorStateInfo, written from ForgeCore's callers.
namespace UnityEngine;

public struct AnimatorStateInfo
{
    public int shortNameHash { get; set; }
}
