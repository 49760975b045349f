using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeVisual;

/// <summary>How a renderer's surfaces are drawn.</summary>
internal static class SurfaceLook
{
    /// <summary>Draws only the renderer's shadow, or its surfaces and shadow again.</summary>
    internal static void SetShadowOnly(Renderer renderer, bool on) =>
        renderer.shadowCastingMode = on ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
}
