// Stand-in for Unity's LineTextureMode, written from ForgeCore's callers.
namespace UnityEngine;

public enum LineTextureMode
{
    Stretch = 0,
}
