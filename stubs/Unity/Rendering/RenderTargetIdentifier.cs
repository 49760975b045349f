// Stand-in for Unity's Rendering.RenderTargetIdentifier, written from ForgeCore's callers.
namespace UnityEngine.Rendering;

public struct RenderTargetIdentifier
{
    public RenderTargetIdentifier(Texture tex)
    {
        Texture = tex;
    }

    public RenderTargetIdentifier(BuiltinRenderTextureType type)
    {
        Texture = null;
    }

    /// <summary>The texture named, or null for a built-in target (the one the buffer runs with).</summary>
    internal Texture Texture { get; }

    public static implicit operator RenderTargetIdentifier(Texture tex) => new(tex);

    public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new(type);
}
