// Stand-in for Unity's Texture, written from ForgeCore's callers.
namespace UnityEngine;

public class Texture : Object
{
    public Texture(nint pointer) : base(pointer)
    {
    }

    public Texture() : base(0)
    {
    }

    public virtual int width { get; set; }

    public virtual int height { get; set; }

    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

    public TextureWrapMode wrapMode { get; set; }

    /// <summary>The pixel at (u, v), nearest, clamped to the edges (what a copy reads).</summary>
    internal virtual Color32 Sample(float u, float v) => default;

    /// <summary>The index of the pixel nearest (u, v) in a width x height picture, bottom row first.</summary>
    internal static int Nearest(float u, float v, int width, int height) =>
        Math.Clamp((int)(v * height), 0, height - 1) * width + Math.Clamp((int)(u * width), 0, width - 1);
}
