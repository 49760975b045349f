// Stand-in for TextMesh Pro's ShaderUtilities, written from ForgeCore's callers.
using UnityEngine;

namespace TMPro;

public static class ShaderUtilities
{
    /// <summary>Derives the material's scale ratios from its outline and underlay values; only shaders read them,
    /// and none run here.</summary>
    public static void UpdateShaderRatios(Material mat)
    {
    }
}
