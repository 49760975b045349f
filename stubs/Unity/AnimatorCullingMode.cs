// Stand-in for Unity's AnimatorCullingMode, written from ForgeCore's callers.
namespace UnityEngine;

public enum AnimatorCullingMode
{
    AlwaysAnimate = 0,
    CullUpdateTransforms = 1,
    CullCompletely = 2,
}
