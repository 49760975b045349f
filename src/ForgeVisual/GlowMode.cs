namespace ForgeVisual;

/// <summary>Which of a renderer's materials <see cref="Glow.For(UnityEngine.Renderer, GlowMode)"/> makes glow.</summary>
public enum GlowMode
{
    /// <summary>Only materials with an emission map of their own, which shapes the glow.</summary>
    Lit,
    /// <summary>Every material that can emit, all over, through a white emission map.</summary>
    Whole,
}
