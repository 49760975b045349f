// Stand-in for Unity's ImageConversion, written from ForgeCore's callers: LoadImage decodes a PNG for real
// (8 bits a channel, not interlaced: grey, grey-alpha, RGB or RGBA) into the texture's pixels, bottom row first.
// Any other picture, JPEG included, answers false.
using System.IO.Compression;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public static class ImageConversion
{
    /// <summary>
    /// Unity's own LoadImage also decodes JPEG. In this stub, a picture it cannot read answers
    /// false before Resize is called, so the texture keeps its old size and pixels.
    /// </summary>
    public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
    {
        if (!TryDecodePng(data, out var width, out var height, out var rgba))
            return false;
        tex.Resize(width, height);
        var pixels = new Color32[width * height];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var at = ((height - 1 - y) * width + x) * 4; // PNG rows run top first, Unity's bottom first
            pixels[y * width + x] = new Color32(rgba[at], rgba[at + 1], rgba[at + 2], rgba[at + 3]);
        }
        tex.SetPixels32(new Il2CppStructArray<Color32>(pixels));
        tex.Apply(false, markNonReadable);
        return true;
    }

    /// <summary>RGBA rows, top row first.</summary>
    private static bool TryDecodePng(byte[] file, out int width, out int height, out byte[] rgba)
    {
        width = height = 0;
        rgba = null;
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        if (file.Length < 8 || !file.AsSpan(0, 8).SequenceEqual(signature))
            return false;
        int depth = 0, colourType = 0, interlace = 0;
        using var idat = new MemoryStream();
        for (var at = 8; at + 8 <= file.Length;)
        {
            var length = (file[at] << 24) | (file[at + 1] << 16) | (file[at + 2] << 8) | file[at + 3];
            var type = System.Text.Encoding.ASCII.GetString(file, at + 4, 4);
            var body = at + 8;
            if (length < 0 || body + length > file.Length)
                return false;
            if (type == "IHDR")
            {
                width = (file[body] << 24) | (file[body + 1] << 16) | (file[body + 2] << 8) | file[body + 3];
                height = (file[body + 4] << 24) | (file[body + 5] << 16) | (file[body + 6] << 8) | file[body + 7];
                depth = file[body + 8];
                colourType = file[body + 9];
                interlace = file[body + 12];
            }
            else if (type == "IDAT")
                idat.Write(file, body, length);
            else if (type == "IEND")
                break;
            at = body + length + 4; // the CRC is not checked
        }
        var channels = colourType switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
        if (width <= 0 || height <= 0 || depth != 8 || channels == 0 || interlace != 0)
            return false;

        var stride = width * channels;
        var raw = new byte[(stride + 1) * height];
        idat.Position = 0;
        try
        {
            using var inflate = new ZLibStream(idat, CompressionMode.Decompress);
            var read = 0;
            for (int n; read < raw.Length && (n = inflate.Read(raw, read, raw.Length - read)) > 0;)
                read += n;
            if (read < raw.Length)
                return false;
        }
        catch (InvalidDataException)
        {
            return false;
        }

        var rows = new byte[stride * height];
        for (var y = 0; y < height; y++)
        {
            var filter = raw[y * (stride + 1)];
            var src = y * (stride + 1) + 1;
            var row = y * stride;
            for (var i = 0; i < stride; i++)
            {
                int a = i >= channels ? rows[row + i - channels] : 0;
                int b = y > 0 ? rows[row - stride + i] : 0;
                int c = i >= channels && y > 0 ? rows[row - stride + i - channels] : 0;
                int predicted = filter switch
                {
                    0 => 0,
                    1 => a,
                    2 => b,
                    3 => (a + b) / 2,
                    4 => Paeth(a, b, c),
                    _ => -1,
                };
                if (predicted < 0)
                    return false;
                rows[row + i] = (byte)(raw[src + i] + predicted);
            }
        }

        rgba = new byte[width * height * 4];
        for (var p = 0; p < width * height; p++)
        {
            var s = p * channels;
            var (r, g, b, alpha) = channels switch
            {
                1 => (rows[s], rows[s], rows[s], (byte)255),
                2 => (rows[s], rows[s], rows[s], rows[s + 1]),
                3 => (rows[s], rows[s + 1], rows[s + 2], (byte)255),
                _ => (rows[s], rows[s + 1], rows[s + 2], rows[s + 3]),
            };
            rgba[p * 4] = r;
            rgba[p * 4 + 1] = g;
            rgba[p * 4 + 2] = b;
            rgba[p * 4 + 3] = alpha;
        }
        return true;
    }

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
