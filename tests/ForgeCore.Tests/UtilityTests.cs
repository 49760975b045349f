/*
 * Tests check ForgeCore's shared helpers against fixed inputs: JSON reading with range checks and
 * unknown-field errors, canonical JSON, FNV and SHA-256 digests, PNG size and decode,
 * relative-path rules, count-based reporting, and a chunk log read both whole and cut short.
 * MakePng and Chunk build a minimal uncompressed-filter PNG in memory for the PNG test.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ForgeCore;
using Xunit;

namespace ForgeCore.Tests;

// The utilities that every part builds on: strict JSON, hashes, PNG, paths, throttled reports, chunk logs.
public class UtilityTests
{
    [Fact]
    public void StrictJsonReadsKnownFieldsAndNamesTheUnknownOne()
    {
        using var doc = JsonDocument.Parse("""{"Size": 2.5, "Line": true}""");
        StrictJson.OnlyKnown(doc.RootElement, "root.", new[] { "Size", "Line" });
        // 2.5 lies inside the range 0 to 10 that is passed in.
        Assert.Equal(2.5, StrictJson.Number(doc.RootElement, "root.", "Size", null, 0, 10));
        Assert.True(StrictJson.Bool(doc.RootElement, "root.", "Line"));
        // An absent flag reads as false.
        Assert.False(StrictJson.Bool(doc.RootElement, "root.", "AxisUp"));

        using var bad = JsonDocument.Parse("""{"Size": 1, "y": 2}""");
        // The exception names the prefix plus the unknown key, root.y.
        var error = Assert.Throws<StrictJsonException>(() => StrictJson.OnlyKnown(bad.RootElement, "root.", new[] { "Size" }));
        Assert.Equal("root.y", error.Field);
        // Size 1 is below the minimum of 5, so Number throws.
        Assert.Throws<StrictJsonException>(() => StrictJson.Number(bad.RootElement, "root.", "Size", null, 5, 10));
    }

    [Fact]
    public void StrictJsonCanonicalFormSortsAndShortensNumbers()
    {
        using var doc = JsonDocument.Parse("""{ "b": 1.50, "a": [100, 0.05] }""");
        // Keys come out sorted, with no spaces, and numbers use digits with an exponent and no
        // trailing zeros: 1.50 gives 15e-1, 100 gives 1e2, 0.05 gives 5e-2.
        Assert.Equal("""{"a":[1e2,5e-2],"b":15e-1}""", StrictJson.Canonical(doc.RootElement));
    }

    [Fact]
    public void FnvAndHashGiveKnownValues()
    {
        // Fixed expected digests for the input a and for abc; any change in how the hashes are
        // computed shows up here.
        Assert.Equal(0xe40c292cu, Fnv.Hash32("a"));
        Assert.Equal(0xaf63dc4c8601ec8cUL, Fnv.Hash64("a"));
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Hash.Sha256Hex("abc"));
    }

    [Fact]
    public void PngIsMeasuredAndDecoded()
    {
        // Two RGBA pixels on one row, 8 bytes.
        var png = MakePng(2, 1, new byte[] { 255, 0, 0, 255, 0, 0, 255, 128 });
        Assert.True(Png.TrySize(png, out var w, out var h));
        Assert.Equal((2, 1), (w, h));
        // The second argument is a limit: 64 lets the 2 by 1 image through, while 1 refuses it
        // below.
        Assert.True(Png.TryDecode(png, 64, out w, out h, out var rgba));
        Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 0, 255, 128 }, rgba);
        // Three bytes are too few to hold a PNG header.
        Assert.False(Png.TrySize(new byte[] { 1, 2, 3 }, out _, out _));
        Assert.False(Png.TryDecode(png, 1, out _, out _, out _));
    }

    [Fact]
    public void RelativeFileRefusesParentsAndDeviceNames()
    {
        Assert.True(PosixPath.IsRelativeFile("sounds/step.ogg"));
        // Parent and current-directory segments, Windows device names with or without an
        // extension, and characters such as ? are all refused.
        Assert.False(PosixPath.IsRelativeFile("../step.ogg"));
        Assert.False(PosixPath.IsRelativeFile("a/./b.ogg"));
        Assert.False(PosixPath.IsRelativeFile("sounds/con.ogg"));
        Assert.False(PosixPath.IsRelativeFile("LPT1"));
        Assert.False(PosixPath.IsRelativeFile("a/b?.ogg"));
    }

    [Fact]
    public void OnceReporterWritesAtOneTenAndHundred()
    {
        var lines = new List<string>();
        var reporter = new OnceReporter(lines.Add);
        // Of 150 reports under one key, only the 1st, 10th and 100th are written, the later two
        // with their count; Count still tallies all 150.
        for (var i = 0; i < 150; i++)
            reporter.Report("k", "slow");
        Assert.Equal(new[] { "slow", "slow (10 times)", "slow (100 times)" }, lines);
        Assert.Equal(150, reporter.Count("k"));
    }

    [Fact]
    public void ChunkLogWithItsTailCutReportsWhatWasComplete()
    {
        using var stream = new MemoryStream();
        // The log is written with 7 and has to be opened with the same value; opening with 8
        // throws.
        var writer = ChunkLog.Create(stream, 7);
        for (var i = 0; i < 3; i++)
            writer.Append(1, (uint)i * 10, (uint)i * 10 + 9, Encoding.UTF8.GetBytes("chunk " + i));
        // Finish completes the file, so that Open reports IsComplete.
        writer.Finish();
        var whole = stream.ToArray();

        var complete = ChunkLog.Open(new MemoryStream(whole), 7);
        Assert.True(complete.IsComplete);
        Assert.Equal(3, complete.Chunks.Count);
        Assert.Equal("chunk 2", Encoding.UTF8.GetString(complete.Read(complete.Chunks[2])));

        // Cut inside the last chunk: the index is gone and the scan keeps the two whole chunks.
        var lastStart = (int)complete.Chunks[2].Offset;
        // Keeping only 10 bytes past the last chunk's offset cuts into that chunk.
        var cut = ChunkLog.Open(new MemoryStream(whole[..(lastStart + 10)]), 7);
        Assert.False(cut.IsComplete);
        Assert.Equal(2, cut.Chunks.Count);
        Assert.Equal("chunk 1", Encoding.UTF8.GetString(cut.Read(cut.Chunks[1])));
        Assert.Throws<ChunkLogFormatException>(() => ChunkLog.Open(new MemoryStream(whole), 8));
    }

    // An 8-bit RGBA PNG, filter 0 on every row.
    internal static byte[] MakePng(int width, int height, byte[] rgba)
    {
        var raw = new MemoryStream();
        for (var y = 0; y < height; y++)
        {
            // Each row is a filter byte of 0 (none) followed by width*4 pixel bytes, as the PNG
            // scanline format requires.
            raw.WriteByte(0);
            raw.Write(rgba, y * width * 4, width * 4);
        }
        var z = new MemoryStream();
        // leaveOpen true keeps z usable after the zlib stream is disposed, which flushes the
        // compressed data into it.
        using (var deflate = new ZLibStream(z, CompressionLevel.Optimal, true))
            deflate.Write(raw.ToArray());
        var png = new MemoryStream();
        // The eight-byte PNG signature.
        png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 });
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        // Bit depth 8 and colour type 6; compression, filter and interlace bytes stay zero.
        header[8] = 8;
        header[9] = 6;
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    // The decoder does not check CRCs, so they are left zero.
    private static void Chunk(Stream png, string type, byte[] data)
    {
        // Each chunk is a big-endian length, the four-letter type, the data, then four zero bytes
        // where the CRC belongs.
        var length = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        png.Write(length);
        png.Write(Encoding.ASCII.GetBytes(type));
        png.Write(data);
        png.Write(new byte[4]);
    }
}
