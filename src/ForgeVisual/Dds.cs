using System.Buffers.Binary;

namespace ForgeVisual;

/// <summary>
/// What the forge needs of the DirectDraw Surface format it loads its textures in: a single
/// 2D texture with the DX10 header, BC1 or BC3, with its full mip chain.
/// </summary>
public sealed class Dds
{
    /// <summary>
    /// 4 bytes of magic, a 124-byte header and a 20-byte DX10 header.
    /// </summary>
    public const int HeaderSize = 148;
    // Sides run from 4 to this, in multiples of 4.
    public const int MaxSide = 16384;

    private const uint Magic = 0x20534444;          // "DDS "
    private const uint FourCcDx10 = 0x30315844;     // "DX10"
    /// <summary>
    /// These are the DXGI numbers for BC1 and BC3, unorm and sRGB.
    /// </summary>
    private const int Bc1 = 71, Bc1Srgb = 72;
    private const int Bc3 = 77, Bc3Srgb = 78;

    public int Width, Height, MipCount;
    public bool Alpha, Srgb;
    public byte[] Data = Array.Empty<byte>();

    /// <summary>
    /// BitConverter reads in host byte order, which matches the file's little-endian magic only on
    /// little-endian hosts.
    /// </summary>
    public static bool IsDds(byte[] head) =>
        head.Length >= 4 && BitConverter.ToUInt32(head, 0) == Magic;

    /// <summary>The mip chain BlockBytes measures: halving to 1x1.</summary>
    public static int Mips(int width, int height)
    {
        int mips = 1;
        // For example, 256x64 gives 9 levels: 256, 128, … down to 1.
        for (var m = Math.Max(width, height); m > 1; m >>= 1) mips++;
        return mips;
    }

    /// <summary>Bytes of block data for a side through its mips: 8 per 4x4 for BC1, 16 for BC3.</summary>
    public static long BlockBytes(int width, int height, int mips, bool alpha)
    {
        long bytes = 0;
        for (var m = 0; m < mips; m++)
        {
            long w = Math.Max(1, width >> m), h = Math.Max(1, height >> m);
            // A level under 4 pixels still costs a whole block. For example, 8x8 BC1 with 4 mips
            // takes 32 + 8 + 8 + 8 = 56 bytes.
            bytes += ((w + 3) / 4) * ((h + 3) / 4) * (alpha ? 16 : 8);
        }
        return bytes;
    }

    /// <summary>One level is the texture; more than one is its mips, coarsest last.</summary>
    public static byte[] Write(int width, int height, bool alpha, bool srgb,
        IReadOnlyList<byte[]> levels)
    {
        // The length is summed as long. A total past the array limit throws.
        var data = new byte[HeaderSize + levels.Sum(l => (long)l.Length)];
        void U32(int at, long v) => BitConverter.TryWriteBytes(data.AsSpan(at), (uint)v);

        // The value at offset 4 is the header size. The flags declare the linear size and the mip
        // count written below.
        U32(0, Magic); U32(4, 124); U32(8, 0x000A1007);     // flags
        U32(12, height); U32(16, width);
        // The linear size covers the top level only.
        U32(20, BlockBytes(width, height, 1, alpha));
        // TryRead accepts only the full chain, so a file meant to be read back needs levels.Count
        // equal to Mips(width, height).
        U32(28, levels.Count);                              // mip count
        // The pixel-format block is 32 bytes, with flag 4 (FourCC) pointing to the DX10 header.
        U32(76, 32); U32(80, 0x4); U32(84, FourCcDx10);     // DX10 block: DXGI detail in 128..140
        U32(108, 0x00401008);                               // caps: complex, texture, mipmap
        U32(128, alpha ? (srgb ? Bc3Srgb : Bc3) : (srgb ? Bc1Srgb : Bc1));
        // TryRead demands this same dimension and array size.
        U32(132, 3); U32(140, 1);                           // 2D; 1 array slice
        var at = HeaderSize;
        foreach (var level in levels) { level.CopyTo(data, at); at += level.Length; }
        return data;
    }

    /// <summary>Reads a DDS file, if it is a single texture of the expected layout with the colour
    /// space the material uses it in; otherwise says why not.</summary>
    public static Dds? TryRead(byte[] data, bool linear, bool normal, out string failure)
    {
        // Every offset read here lies inside the header, whose length has already been checked.
        uint U32(int at) => BitConverter.ToUInt32(data, at);
        failure = "";
        if (data.Length < HeaderSize) { failure = "shorter than a DDS header"; return null; }
        if (U32(0) != Magic || U32(4) != 124 || U32(76) != 32 || (U32(80) & 4) == 0
            || U32(84) != FourCcDx10) { failure = "not a DDS file with the DX10 header"; return null; }
        // Offset 24 is depth; 0 or 1 both count as flat.
        if (U32(132) != 3 || U32(140) != 1 || U32(24) > 1)
        { failure = "not a single 2D texture"; return null; }
        var dxgi = (int)U32(128);
        if (dxgi is not (Bc1 or Bc1Srgb or Bc3 or Bc3Srgb))
        { failure = $"DXGI format {dxgi} is not BC1 or BC3"; return null; }
        // Data keeps the whole file, so the blocks start at HeaderSize.
        var texture = new Dds
        {
            Width = (int)Math.Min(U32(16), int.MaxValue), Height = (int)Math.Min(U32(12), int.MaxValue),
            MipCount = (int)Math.Min(U32(28), int.MaxValue),
            Alpha = dxgi is Bc3 or Bc3Srgb, Srgb = dxgi is Bc1Srgb or Bc3Srgb,
            Data = data,
        };
        // Sides are checked first so that Mips and BlockBytes only see bounded values. A linear
        // texture needs non-sRGB data and a colour one needs sRGB.
        if (texture.Width is < 4 or > MaxSide || texture.Height is < 4 or > MaxSide
            || texture.Width % 4 != 0 || texture.Height % 4 != 0)
        { failure = $"{texture.Width}x{texture.Height}: sides must be multiples of 4 from 4 to {MaxSide}"; }
        else if (texture.MipCount != Mips(texture.Width, texture.Height))
        { failure = $"{texture.MipCount} mips, the full chain is {Mips(texture.Width, texture.Height)}"; }
        else if (data.Length - HeaderSize
                 != BlockBytes(texture.Width, texture.Height, texture.MipCount, texture.Alpha))
        { failure = $"{data.Length - HeaderSize} bytes of blocks, {texture.Width}x{texture.Height} with mips needs {BlockBytes(texture.Width, texture.Height, texture.MipCount, texture.Alpha)}"; }
        else if (texture.Srgb == linear)
        { failure = (texture.Srgb ? "sRGB" : "linear") + " data for "
                    + (normal ? "a normal map" : linear ? "a linear texture" : "a colour texture"); }
        else if (normal && !texture.Alpha) { failure = "a normal map needs BC3 (x in alpha)"; }
        // Only the first failing check is reported. An empty failure means every check passed.
        return failure.Length == 0 ? texture : null;
    }
}
