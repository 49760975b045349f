/*
 * Reads image dimensions from PNG and JPEG headers and decodes non-interlaced PNG data into 8-bit
 * RGBA pixels. TryDecode relies on TrySize for the signature and IHDR checks, then collects the
 * palette, transparency and compressed-data chunks. It inflates the joined data with zlib,
 * reverses each row's filter in place, then expands every pixel to four bytes. Most malformed,
 * truncated or unsupported input yields false with an empty pixel array.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace ForgeCore;

/// <summary>
/// Minimal PNG/JPEG measuring and PNG decoding to RGBA.
/// </summary>
public static partial class Png
{
    /// <summary>JPEG dimensions from the marker structure, skipping segments up to the first SOF frame header.</summary>
    public static bool TryJpegSize(IReadOnlyList<byte> bytes, out int width, out int height)
    {
        // The data must open with the SOI marker FF D8.
        width = height = 0;
        if (bytes.Count < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8)
            return false;
        var position = 2;
        while (position + 4 <= bytes.Count)
        {
            if (bytes[position] != 0xFF)
                return false;
            var marker = bytes[position + 1];
            // A repeated FF is fill padding before the real marker code.
            if (marker == 0xFF)
            {
                position++;
                continue;
            }
            // Standalone: SOI, RST0-7, TEM.
            if (marker == 0xD8 || marker is >= 0xD0 and <= 0xD7 or 0x01)
            {
                position += 2;
                continue;
            }
            // EOI/SOS before a frame header: no frame.
            if (marker == 0xD9 || marker == 0xDA)
                return false;
            // This big-endian segment length counts its own two bytes but not the marker, hence
            // the step of 2 + segment below.
            var segment = (bytes[position + 2] << 8) | bytes[position + 3];
            if (segment < 2)
                return false;
            // These are the start-of-frame codes C0-CF, except C4 (Huffman tables), C8 (reserved)
            // and CC (arithmetic conditioning), which share that range.
            if (marker is >= 0xC0 and <= 0xCF && marker is not 0xC4 and not 0xC8 and not 0xCC)
            {
                // After the length, the frame header has a precision byte at +4, then height at +5
                // and width at +7, each two bytes big-endian.
                if (position + 9 > bytes.Count)
                    return false;
                height = (bytes[position + 5] << 8) | bytes[position + 6];
                width = (bytes[position + 7] << 8) | bytes[position + 8];
                return width != 0 && height != 0;
            }
            position += 2 + segment;
        }
        return false;
    }

    /// <summary>PNG dimensions from the IHDR chunk, which must follow the 8-byte signature.</summary>
    public static bool TrySize(IReadOnlyList<byte> bytes, out int width, out int height)
    {
        width = height = 0;
        // Signature 89 'P' 'N' 'G' 0D 0A 1A 0A, then the IHDR length (4) and type (4), then width and height.
        if (bytes.Count < 24 || bytes[0] != 0x89 || bytes[1] != 'P' || bytes[2] != 'N' || bytes[3] != 'G'
            || bytes[12] != 'I' || bytes[13] != 'H' || bytes[14] != 'D' || bytes[15] != 'R')
            return false;
        // Offsets 16 and 20 are the IHDR width and height fields. Values above int.MaxValue are
        // refused, so the casts below stay non-negative.
        var w = BigEndian(bytes, 16);
        var h = BigEndian(bytes, 20);
        if (w == 0 || h == 0 || w > int.MaxValue || h > int.MaxValue)
            return false;
        width = (int)w;
        height = (int)h;
        return true;
    }

    public static bool TryDecode(byte[] bytes, int maxSide, out int width, out int height, out byte[] rgba)
    {
        rgba = Array.Empty<byte>();
        // 33 bytes cover the signature, the IHDR length, type, 13 data bytes and CRC.
        if (!TrySize(bytes, out width, out height) || width > maxSide || height > maxSide || bytes.Length < 33)
            return false;
        // Colour type follows depth. Compression, filter and interlace methods must all be 0, so
        // interlaced images are refused.
        var depth = bytes[24];
        var colorType = bytes[25];
        if (bytes[26] != 0 || bytes[27] != 0 || bytes[28] != 0)
            return false;
        // Samples per pixel for grey, RGB, palette index, grey+alpha and RGBA.
        var channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
        if (channels == 0 || depth is not (1 or 2 or 4 or 8 or 16))
            return false;
        // Sub-byte depths are for grey and palette images only; a palette image may not carry 16 bits.
        if (colorType is 2 or 4 or 6 && depth < 8 || colorType == 3 && depth == 16)
            return false;
        byte[]? palette = null;
        byte[]? alpha = null;
        using var compressed = new MemoryStream();
        int position = 8;
        while (position + 12 <= bytes.Length)
        {
            // Each chunk is length, type, data and a 4-byte CRC, so the step is 12 + length. A
            // length running past the buffer fails the decode. IDAT data is appended in order to
            // form one zlib stream.
            var length = (int)Math.Min(BigEndian(bytes, position), int.MaxValue);
            if (length > bytes.Length - position - 12)
                return false;
            var kind = Encoding.ASCII.GetString(bytes, position + 4, 4);
            if (kind == "PLTE")
            {
                palette = bytes.AsSpan(position + 8, length).ToArray();
            }
            else if (kind == "tRNS")
            {
                alpha = bytes.AsSpan(position + 8, length).ToArray();
            }
            else if (kind == "IDAT")
                compressed.Write(bytes, position + 8, length);
            else if (kind == "IEND")
                break;
            position += 12 + length;
        }
        // A palette image needs PLTE. Grey or RGB with tRNS is refused.
        if (colorType == 3 && palette == null || colorType is 0 or 2 && alpha != null)
            return false;
        var bitsPerPixel = channels * depth;
        // Worked: RGB at depth 8 and width 5 gives 24 bits per pixel, stride (120 + 7) / 8 = 15
        // and bpp 3. Grey at depth 1 and width 5 gives stride 1 and bpp 1, the minimum
        // left-neighbour distance the filters use.
        var stride = (width * bitsPerPixel + 7) / 8;
        var bpp = Math.Max(1, bitsPerPixel / 8);
        // Each row is preceded by its one-byte filter type.
        var raw = new byte[(stride + 1) * height];
        try
        {
            compressed.Position = 0;
            using var zlib = new ZLibStream(compressed, CompressionMode.Decompress);
            var filled = 0;
            while (filled < raw.Length)
            {
                // Output shorter than the rows need fails the decode; any extra compressed data is
                // never read.
                var count = zlib.Read(raw, filled, raw.Length - filled);
                if (count == 0)
                    return false;
                filled += count;
            }
        }
        catch (InvalidDataException)
        {
            return false;
        }
        for (var y = 0; y < height; y++)
        {
            // row points past the filter byte, and previous points to the same offset in the row
            // above.
            var row = y * (stride + 1) + 1;
            var previous = row - stride - 1;
            var filter = raw[row - 1];
            if (filter > 4)
                return false;
            for (var x = 0; x < stride; x++)
            {
                // Neighbours outside the image count as 0. The byte addition below wraps modulo
                // 256, and rows are unfiltered top to bottom so up and upleft are already
                // restored.
                var left = x < bpp ? 0 : raw[row + x - bpp];
                var up = y <= 0 ? 0 : raw[previous + x];
                var upleft = x < bpp || y <= 0 ? 0 : raw[previous + x - bpp];
                raw[row + x] += filter switch
                {
                    0 => 0,
                    1 => (byte)left,
                    2 => (byte)up,
                    3 => (byte)((left + up) >> 1),
                    _ => Paeth(left, up, upleft),
                };
            }
        }
        var px = new byte[width * height * 4];
        // 16-bit takes the high byte of each channel.
        var shift = depth == 16 ? 2 : 1;
        for (var y = 0; y < height; y++)
        {
            var row = y * (stride + 1) + 1;
            for (var x = 0; x < width; x++)
            {
                var destination = (y * width + x) * 4;
                // A palette index past the palette's end falls back to entry 0. The tRNS entry
                // gives opacity, or 255 without one.
                void Palette(int index)
                {
                    if (index * 3 + 2 >= palette!.Length)
                        index = 0;
                    var red = palette![index * 3];
                    var green = palette[index * 3 + 1];
                    var blue = palette[index * 3 + 2];
                    var opacity = alpha != null && index < alpha.Length ? alpha[index] : (byte)0xFF;
                    (px[destination], px[destination + 1], px[destination + 2], px[destination + 3]) =
                        (red, green, blue, opacity);
                }
                if (depth < 8)
                {
                    // Sub-byte samples MSB-first; a grey is scaled to 8 bits.
                    var bitOffset = x * depth;
                    // Worked: at depth 2, x = 5 is bit offset 10, so byte 1 is shifted right by 8
                    // - 2 - 2 = 4 and masked with 3.
                    var index = (raw[row + bitOffset / 8] >> (8 - depth - bitOffset % 8)) & ((1 << depth) - 1);
                    if (colorType == 3)
                    {
                        Palette(index);
                        continue;
                    }
                    // Grey scales to 0-255; for example, depth 2 value 2 gives 2 * 255 / 3 = 170.
                    var level = (byte)(index * 255 / ((1 << depth) - 1));
                    (px[destination], px[destination + 1], px[destination + 2], px[destination + 3]) = (level, level, level, 0xFF);
                    continue;
                }
                // sample is pixel x's first byte, and S steps channel * shift bytes from it.
                // Worked: RGBA at depth 16 and x = 2 gives sample = row + 16, so S(3) reads row +
                // 22.
                var sample = row + x * channels * shift;
                byte S(int channel) => raw[sample + channel * shift];
                switch (colorType)
                {
                    case 0:
                        (px[destination], px[destination + 1], px[destination + 2], px[destination + 3]) = (S(0), S(0), S(0), 0xFF);
                        break;
                    case 2:
                        (px[destination], px[destination + 1], px[destination + 2], px[destination + 3]) = (S(0), S(1), S(2), 0xFF);
                        break;
                    case 3:
                        Palette(raw[sample]);
                        break;
                    case 4:
                    {
                        var level = S(0);
                        (px[destination], px[destination + 1], px[destination + 2], px[destination + 3]) = (level, level, level, S(1));
                        break;
                    }
                    // Only colour type 6 reaches here, since the channel check admits only 0, 2,
                    // 3, 4 and 6.
                    default:
                        (px[destination], px[destination + 1], px[destination + 2], px[destination + 3]) = (S(0), S(1), S(2), S(3));
                        break;
                }
            }
        }
        rgba = px;
        return true;
    }

    private static byte Paeth(int a, int b, int c)
    {
        // The predictor picks the neighbour closest to left + up - upleft, with ties going to
        // left, then up.
        var prediction = a + b - c;
        var left = Math.Abs(prediction - a);
        var up = Math.Abs(prediction - b);
        var upleft = Math.Abs(prediction - c);
        return (byte)(left <= up && left <= upleft ? a : up <= upleft ? b : c);
    }

    /// <summary>
    /// Reads four bytes, most significant first.
    /// </summary>
    private static uint BigEndian(IReadOnlyList<byte> value, int offset) =>
        ((uint)value[offset] << 24) | ((uint)value[offset + 1] << 16) | ((uint)value[offset + 2] << 8) | value[offset + 3];
}
