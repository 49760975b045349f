// Stand-in for Unity's RenderTexture, written from ForgeCore's callers: it keeps pixels that clears and copies fill
// (bottom row first); nothing is drawn into it.
namespace UnityEngine;

public class RenderTexture : Texture
{
    public RenderTexture(nint pointer) : base(pointer)
    {
    }

    public RenderTexture() : base(0)
    {
    }

    public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        : base(0)
    {
        this.width = width;
        this.height = height;
        Pixels = new Color32[width * height];
    }

    /// <summary>The texture that ReadPixels reads and Blit without a target writes.</summary>
    public static RenderTexture active { get; set; }

    internal Color32[] Pixels { get; private set; } = new Color32[0];

    internal override Object Copy()
    {
        var copy = (RenderTexture)base.Copy();
        copy.Pixels = (Color32[])Pixels.Clone();
        return copy;
    }

    public static RenderTexture GetTemporary(int width, int height, int depthBuffer) =>
        GetTemporary(width, height, depthBuffer, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default, 1);

    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
        RenderTextureReadWrite readWrite) =>
        GetTemporary(width, height, depthBuffer, format, readWrite, 1);

    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
        RenderTextureReadWrite readWrite, int antiAliasing) =>
        new(width, height, depthBuffer, format, readWrite);

    /// <summary>Gives a temporary texture back; here that releases it.</summary>
    public static void ReleaseTemporary(RenderTexture temp) => temp.Release();

    /// <summary>Drops the contents: the pixels read as cleared again.</summary>
    public void Release() => Pixels = new Color32[width * height];

    /// <summary>Makes the texture on the device: here it exists from the start, so it says so.</summary>
    public bool Create() => true;

    internal override Color32 Sample(float u, float v) =>
        Pixels.Length == 0 ? default : Pixels[Nearest(u, v, width, height)];

    /// <summary>Sets every pixel to the colour.</summary>
    internal void Fill(Color32 colour) => Array.Fill(Pixels, colour);
}
