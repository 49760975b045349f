// Stand-ins for Unity's texture enums (TextureFormat, FilterMode, TextureWrapMode, RenderTextureFormat,
// RenderTextureReadWrite), written from ForgeCore's callers.
namespace UnityEngine;

public enum TextureFormat
{
    RGBA32 = 4,
    DXT1 = 10,
    DXT5 = 12,
}

public enum FilterMode
{
    Point = 0,
    Bilinear = 1,
    Trilinear = 2,
}

public enum TextureWrapMode
{
    Repeat = 0,
    Clamp = 1,
}

public enum RenderTextureFormat
{
    ARGB32 = 0,
    ARGBHalf = 2,
}

public enum RenderTextureReadWrite
{
    Default = 0,
    Linear = 1,
    sRGB = 2,
}
