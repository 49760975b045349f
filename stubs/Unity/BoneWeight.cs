// Stand-in for Unity's BoneWeight, written from ForgeCore's callers (weights first, then indices, as Unity lays it
// out).
namespace UnityEngine;

public struct BoneWeight
{
    public float weight0;
    public float weight1;
    public float weight2;
    public float weight3;
    public int boneIndex0;
    public int boneIndex1;
    public int boneIndex2;
    public int boneIndex3;
}
