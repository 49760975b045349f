// Stand-in for Unity's TextCore.LowLevel.GlyphRenderMode, written from ForgeCore's callers.
namespace UnityEngine.TextCore.LowLevel;

public enum GlyphRenderMode
{
    SDFAA = 4169,
}
