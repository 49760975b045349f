// Stand-ins for Unity's sprite enums (SpriteDrawMode, SpriteMeshType), written from ForgeCore's callers.
namespace UnityEngine;

public enum SpriteDrawMode
{
    Simple = 0,
    Sliced = 1,
    Tiled = 2,
}

public enum SpriteMeshType
{
    FullRect = 0,
    Tight = 1,
}
