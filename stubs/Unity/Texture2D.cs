// Stand-in for Unity's Texture2D, written from ForgeCore's callers: it keeps its pixels (bottom row first, as in
// Unity), so what the code made can be read back. Nothing is uploaded.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Texture2D : Texture
{
    private static Texture2D _black;
    private Color32[] _pixels = new Color32[0];

    public Texture2D(nint pointer) : base(pointer)
    {
    }

    public Texture2D() : base(0)
    {
    }

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        : this(width, height, textureFormat, mipChain, false)
    {
    }

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : base(0)
    {
        Resize(width, height);
        format = textureFormat;
    }

    internal TextureFormat format { get; private set; }

    public bool isReadable { get; private set; } = true;

    public static Texture2D blackTexture => _black != null ? _black : _black = Filled(new Color32(0, 0, 0, 0));

    private static Texture2D Filled(Color32 colour)
    {
        var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "black" };
        Array.Fill(texture._pixels, colour);
        return texture;
    }

    internal override Object Copy()
    {
        var copy = (Texture2D)base.Copy();
        copy._pixels = (Color32[])_pixels.Clone();
        return copy;
    }

    /// <summary>Resizes to width x height with cleared pixels.</summary>
    internal void Resize(int width, int height)
    {
        this.width = width;
        this.height = height;
        _pixels = new Color32[width * height];
    }

    public Il2CppStructArray<Color32> GetPixels32() => new Il2CppStructArray<Color32>((Color32[])_pixels.Clone());

    public void SetPixels32(Il2CppStructArray<Color32> colors)
    {
        if (colors.Length != _pixels.Length)
            throw new ArgumentException($"{colors.Length} pixels do not fill a {width} x {height} texture");
        for (var i = 0; i < _pixels.Length; i++)
            _pixels[i] = colors[i];
    }

    internal override Color32 Sample(float u, float v) =>
        _pixels.Length == 0 ? default : _pixels[Nearest(u, v, width, height)];

    public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

    /// <summary>Takes RGBA32 texels (the first level of a mip chain) as pixels; other formats are not decoded.</summary>
    public void LoadRawTextureData(Il2CppStructArray<byte> data)
    {
        if (format != TextureFormat.RGBA32)
            return;
        if (data.Length < _pixels.Length * 4)
            throw new ArgumentException($"{data.Length} bytes do not fill a {width} x {height} RGBA32 texture");
        for (var i = 0; i < _pixels.Length; i++)
            _pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
    }

    /// <summary>Copies pixels of the active render texture into this texture at (destX, destY).</summary>
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
    {
        var from = RenderTexture.active;
        for (var y = 0; y < (int)source.height; y++)
        for (var x = 0; x < (int)source.width; x++)
        {
            int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
            if (dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
            _pixels[dy * width + dx] = from != null && sx >= 0 && sy >= 0 && sx < from.width && sy < from.height
                ? from.Pixels[sy * from.width + sx]
                : default;
        }
    }

    /// <summary>Nothing is uploaded; makeNoLongerReadable only marks the texture so (its pixels stay readable here).</summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
    {
        if (makeNoLongerReadable)
            isReadable = false;
    }

    /// <summary>Marks the texture block-compressed (DXT5); the pixels stay as they are.</summary>
    public void Compress(bool highQuality) => format = TextureFormat.DXT5;
}
