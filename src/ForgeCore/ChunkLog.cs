using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace ForgeCore;

/// <summary>
/// A failure reading a chunk log: a file that is not one, a container version this library does not read, or
/// a format version other than the one expected.
/// </summary>
public sealed class ChunkLogFormatException(string message) : Exception(message);

/// <summary>
/// One chunk in a log, named by its tag and the span it covers and found without reading it.
/// </summary>
public readonly record struct ChunkInfo(
    ushort Type,
    uint StartMs,
    uint EndMs,
    long Offset,
    int RawLength);

/// <summary>
/// An append-only file of typed, timed, compressed chunks, built for a process that may die at any point.
///
/// The container is fixed -- a 12-byte start, a 28-byte header per chunk, a 24-byte index entry per chunk and
/// a 20-byte trailer -- little-endian, each chunk compressed on its own with Brotli at quality 5 and a 22-bit
/// window, each chunk carrying its lengths and a checksum over its header and payload. A format version rides
/// in the start; the caller picks its number and the reader checks it.
/// </summary>
public static class ChunkLog
{
    /// <summary>
    /// The magics are checked only for equality, so the reader refuses any file whose first four
    /// bytes differ.
    /// </summary>
    internal const uint FileMagic = 0x474C_4346;  // "FCLG"
    internal const uint ChunkMagic = 0x4B4E_4843;  // "CHNK"
    internal const uint IndexMagic = 0x5849_4346;  // "FCIX"

    internal const ushort ContainerVersion = 2;
    internal const int BrotliQuality = 5;
    internal const int BrotliWindow = 22;

    /// <summary>The most uncompressed bytes a chunk may claim.</summary>
    internal const int MaxRawBytes = 64 * 1024 * 1024;

    internal const int StartBytes = 12;
    internal const int ChunkHeaderBytes = 28;
    internal const int IndexEntryBytes = 24;
    internal const int TrailerBytes = 20;

    /// <summary>Begins a log: the start is written at once, so even an empty log opens as one.</summary>
    public static ChunkWriter Create(Stream stream, uint formatVersion) => new(stream, formatVersion);

    /// <summary>Opens a log, recovering it by a scan from the start when the process died before closing it.</summary>
    public static ChunkReader Open(Stream stream, uint expectedFormatVersion) => new(stream, expectedFormatVersion);

    /// <summary>
    /// Standard reflected CRC-32 (polynomial 0xEDB88320), built once per process.
    /// </summary>
    private static readonly uint[] Table = MakeTable();

    internal static uint Crc32(ReadOnlySpan<byte> data, uint crc = 0)
    {
        // Inverting on entry and exit lets a checksum be continued: passing the result of one span
        // as crc to the next gives the checksum of both spans joined.
        crc = ~crc;
        foreach (var b in data)
        {
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        return ~crc;
    }

    private static uint[] MakeTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var c = i;
            for (var k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }

            table[i] = c;
        }

        return table;
    }

    // Little-endian, byte by byte.
    internal static void PutU32(Span<byte> s, int at, uint v)
    {
        for (var i = 0; i < 4; i++)
        {
            s[at + i] = (byte)(v >> (8 * i));
        }
    }

    internal static void PutU64(Span<byte> s, int at, ulong v)
    {
        for (var i = 0; i < 8; i++)
        {
            s[at + i] = (byte)(v >> (8 * i));
        }
    }

    internal static void PutU16(Span<byte> s, int at, ushort v)
    {
        s[at] = (byte)v;
        s[at + 1] = (byte)(v >> 8);
    }

    internal static uint GetU32(ReadOnlySpan<byte> s, int at)
    {
        uint v = 0;
        for (var i = 0; i < 4; i++)
        {
            v |= (uint)s[at + i] << (8 * i);
        }

        return v;
    }

    internal static ulong GetU64(ReadOnlySpan<byte> s, int at)
    {
        ulong v = 0;
        for (var i = 0; i < 8; i++)
        {
            v |= (ulong)s[at + i] << (8 * i);
        }

        return v;
    }

    internal static ushort GetU16(ReadOnlySpan<byte> s, int at) => (ushort)(s[at] | (s[at + 1] << 8));
}

/// <summary>
/// Writes a log one chunk at a time and finishes it with the index the reader prefers.
///
/// A chunk is a 28-byte header and its payload, written together and flushed, so a process killed mid-write
/// costs only the chunk in flight: the reader scans past a missing or damaged tail. The trailer is written by
/// <see cref="Finish"/> alone, so a file without one is an interrupted log.
///
/// Not thread-safe: the caller owns the ordering.
/// </summary>
public sealed class ChunkWriter
{
    private readonly Stream _stream;
    private readonly List<ChunkInfo> _index = new();
    private long _end;
    private byte[] _scratch = Array.Empty<byte>();
    private readonly byte[] _header = new byte[ChunkLog.ChunkHeaderBytes];
    private bool _finished;

    internal ChunkWriter(Stream stream, uint formatVersion)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        Span<byte> start = stackalloc byte[ChunkLog.StartBytes];
        ChunkLog.PutU32(start, 0, ChunkLog.FileMagic);
        ChunkLog.PutU16(start, 4, ChunkLog.ContainerVersion);
        // Reserved bytes, always written as zero and never read.
        ChunkLog.PutU16(start, 6, 0);
        ChunkLog.PutU32(start, 8, formatVersion);
        _stream.Write(start);

        // The start is what tells a reader this is a log of this version at all, so it is flushed before the
        // first chunk.
        _stream.Flush();
        _end = ChunkLog.StartBytes;
    }

    private void Flush()
    {
        if (_stream is FileStream file)
        {
            // A plain Flush on a FileStream can leave bytes in the OS cache; flushing to disk is
            // what lets a chunk survive a power loss rather than only a process crash.
            file.Flush(flushToDisk: true);
            return;
        }

        _stream.Flush();
    }

    /// <summary>The bytes the log holds now, which is where the next chunk will land.</summary>
    public long Length => _end;

    /// <summary>
    /// Compresses one chunk and lands it, as its own checksummed unit: a payload Brotli did not shrink ships
    /// verbatim, and the flag in the header says which, so a reader never decompresses bytes that were never
    /// compressed. The chunk is built in full before it is written, then flushed.
    /// </summary>
    public void Append(ushort type, uint startMs, uint endMs, ReadOnlySpan<byte> data)
    {
        if (_finished)
        {
            throw new InvalidOperationException("The log is finished.");
        }

        if (endMs < startMs)
        {
            throw new ArgumentException("A chunk's end is not before its start.");
        }

        // The scratch buffer only grows, so it is reused across chunks and holds the largest bound
        // seen.
        var bound = BrotliEncoder.GetMaxCompressedLength(data.Length);
        if (_scratch.Length < bound)
        {
            _scratch = new byte[bound];
        }

        // A failed compression, or one no smaller than the input, stores the data verbatim with
        // flag 0.
        var compressed = BrotliEncoder.TryCompress(data, _scratch, out var written, ChunkLog.BrotliQuality, ChunkLog.BrotliWindow)
                         && written < data.Length;
        ReadOnlySpan<byte> stored = compressed ? new ReadOnlySpan<byte>(_scratch, 0, written) : data;

        var header = _header;
        ChunkLog.PutU32(header, 0, ChunkLog.ChunkMagic);
        ChunkLog.PutU16(header, 4, type);
        ChunkLog.PutU16(header, 6, (ushort)(compressed ? 1 : 0));
        ChunkLog.PutU32(header, 8, startMs);
        ChunkLog.PutU32(header, 12, endMs);
        ChunkLog.PutU32(header, 16, (uint)data.Length);
        ChunkLog.PutU32(header, 20, (uint)stored.Length);
        // The checksum covers the first 24 header bytes then the stored payload, chained, so a
        // damaged header or payload both fail it.
        ChunkLog.PutU32(header, 24, ChunkLog.Crc32(stored, ChunkLog.Crc32(header.AsSpan(0, 24))));

        _stream.Write(header);
        _stream.Write(stored);
        Flush();
        // The offset is taken before _end advances, so it points at this chunk's header.
        _index.Add(new ChunkInfo(type, startMs, endMs, _end, data.Length));
        // If a write above throws, _end and the index are left as they were but the stream may
        // hold a partial chunk; a reader's scan stops there.
        _end += ChunkLog.ChunkHeaderBytes + stored.Length;
    }

    /// <summary>
    /// Closes the log: the index and the trailer that names it are written, then flushed. Idempotent, so a
    /// second call leaves one index, not two.
    /// </summary>
    public void Finish()
    {
        if (_finished)
        {
            return;
        }

        // The index starts right after the last chunk, which the reader checks against the file
        // length.
        var indexStart = _end;
        var index = new byte[_index.Count * ChunkLog.IndexEntryBytes];
        for (var i = 0; i < _index.Count; i++)
        {
            var c = _index[i];
            var at = i * ChunkLog.IndexEntryBytes;
            ChunkLog.PutU64(index, at, (ulong)c.Offset);
            ChunkLog.PutU16(index, at + 8, c.Type);
            // Reserved bytes, always zero.
            ChunkLog.PutU16(index, at + 10, 0);
            ChunkLog.PutU32(index, at + 12, c.StartMs);
            ChunkLog.PutU32(index, at + 16, c.EndMs);
            ChunkLog.PutU32(index, at + 20, (uint)c.RawLength);
        }

        var trailer = new byte[ChunkLog.TrailerBytes];
        ChunkLog.PutU32(trailer, 0, ChunkLog.IndexMagic);
        ChunkLog.PutU64(trailer, 4, (ulong)indexStart);
        ChunkLog.PutU32(trailer, 12, (uint)_index.Count);
        // The trailer checksum chains its first 16 bytes with the index, so a stale count or
        // offset fails it.
        ChunkLog.PutU32(trailer, 16, ChunkLog.Crc32(index, ChunkLog.Crc32(trailer.AsSpan(0, 16))));

        _stream.Write(index);
        _stream.Write(trailer);
        Flush();
        // Set only after the flush, so a Finish that throws can be called again, though it would
        // write a second index.
        _finished = true;
    }
}

/// <summary>
/// Opens a log for reading, preferring the index at the end and falling back to a scan from the start.
///
/// The scan is the recovery: it walks the chunks in order until one is missing, cut off or fails its
/// checksum, and what it returned is the prefix that made it to disk, not an error. The index is not
/// trusted by position alone either; it must end where the trailer begins and pass its checksum.
/// </summary>
public sealed class ChunkReader
{
    private readonly List<ChunkInfo> _chunks = new();
    private readonly Stream _stream;

    internal ChunkReader(Stream stream, uint expectedFormatVersion)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));

        Span<byte> start = stackalloc byte[ChunkLog.StartBytes];
        if (ReadAt(0, start) != ChunkLog.StartBytes || ChunkLog.GetU32(start, 0) != ChunkLog.FileMagic)
        {
            throw new ChunkLogFormatException("This file is not a chunk log.");
        }

        var container = ChunkLog.GetU16(start, 4);
        if (container != ChunkLog.ContainerVersion)
        {
            throw new ChunkLogFormatException(
                $"The chunk container version is {container}, this library reads {ChunkLog.ContainerVersion}.");
        }

        FormatVersion = ChunkLog.GetU32(start, 8);
        if (FormatVersion != expectedFormatVersion)
        {
            throw new ChunkLogFormatException(
                $"The format version is {FormatVersion}, expected {expectedFormatVersion}.");
        }

        // Any inconsistency in the trailer or index is not an error; it only means the log is read
        // as an interrupted one.
        if (!TryReadIndex())
        {
            Scan();
        }
    }

    public uint FormatVersion { get; }

    /// <summary>Whether the log ends with the index it should: a finished log, not one recovered by scanning.</summary>
    public bool IsComplete { get; private set; }

    public IReadOnlyList<ChunkInfo> Chunks => _chunks;

    /// <summary>
    /// Reads one chunk: its header, its payload and where it must all lie, expanded back to what was given to
    /// <see cref="ChunkWriter.Append"/> from the container's own word for whether the payload was compressed.
    /// A chunk that fails its checksum is an exception and no data.
    /// </summary>
    public byte[] Read(ChunkInfo chunk)
    {
        var header = new byte[ChunkLog.ChunkHeaderBytes];
        if (ReadAt(chunk.Offset, header) != header.Length || ChunkLog.GetU32(header, 0) != ChunkLog.ChunkMagic)
        {
            throw new InvalidDataException($"There is no chunk at offset {chunk.Offset}.");
        }

        var stored = ChunkLog.GetU32(header, 20);
        // Checked before allocating, so a damaged length field cannot ask for more bytes than the
        // file holds.
        if (chunk.Offset + ChunkLog.ChunkHeaderBytes + stored > _stream.Length)
        {
            throw new InvalidDataException($"The chunk at offset {chunk.Offset} is cut off.");
        }

        var wire = new byte[stored];
        if (ReadAt(chunk.Offset + ChunkLog.ChunkHeaderBytes, wire) != wire.Length)
        {
            throw new InvalidDataException($"The chunk at offset {chunk.Offset} is cut off.");
        }

        if (ChunkLog.GetU32(header, 24) != ChunkLog.Crc32(wire, ChunkLog.Crc32(header.AsSpan(0, 24))))
        {
            throw new InvalidDataException($"The chunk at offset {chunk.Offset} fails its checksum.");
        }

        var rawLength = ChunkLog.GetU32(header, 16);
        // Bounds the allocation below and keeps the cast to int from going negative; 64 MiB is
        // 67108864 bytes.
        if (rawLength > ChunkLog.MaxRawBytes)
        {
            throw new InvalidDataException($"The chunk at offset {chunk.Offset} claims {rawLength} bytes, over the limit.");
        }

        var raw = (int)rawLength;
        if (ChunkLog.GetU16(header, 6) == 0)
        {
            // A stored chunk must claim the same raw and stored length, else its header disagrees
            // with itself.
            if (raw != stored)
            {
                throw new InvalidDataException($"The stored chunk at offset {chunk.Offset} has two lengths.");
            }

            return wire;
        }

        var data = new byte[raw];
        if (!BrotliDecoder.TryDecompress(wire, data, out var written) || written != raw)
        {
            throw new InvalidDataException($"The chunk at offset {chunk.Offset} does not decompress to its length.");
        }

        return data;
    }

    /// <summary>
    /// Reads as many bytes as the stream holds at an offset into the buffer, and none when the offset lies
    /// outside the stream.
    /// </summary>
    private int ReadAt(long offset, Span<byte> buffer)
    {
        // An offset equal to the length is allowed and reads zero bytes.
        if (offset < 0 || offset > _stream.Length)
        {
            return 0;
        }

        _stream.Position = offset;
        var total = 0;
        while (total < buffer.Length)
        {
            var read = _stream.Read(buffer[total..]);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }

    private bool TryReadIndex()
    {
        var length = _stream.Length;
        if (length < ChunkLog.StartBytes + ChunkLog.TrailerBytes)
        {
            return false;
        }

        var trailer = new byte[ChunkLog.TrailerBytes];
        if (ReadAt(length - ChunkLog.TrailerBytes, trailer) != trailer.Length
            || ChunkLog.GetU32(trailer, 0) != ChunkLog.IndexMagic)
        {
            return false;
        }

        var indexStart = (long)ChunkLog.GetU64(trailer, 4);
        var count = ChunkLog.GetU32(trailer, 12);
        var indexBytes = (long)count * ChunkLog.IndexEntryBytes;
        // The index must sit exactly between the chunks and the trailer: for 3 chunks, indexStart
        // + 72 + 20 must equal the file length.
        if (indexStart < ChunkLog.StartBytes || indexStart + indexBytes + ChunkLog.TrailerBytes != length)
        {
            return false;
        }

        // indexBytes can reach about 100 GB for a damaged count; the equality check above keeps it
        // within the file's length first.
        var index = new byte[indexBytes];
        if (ReadAt(indexStart, index) != index.Length)
        {
            return false;
        }

        if (ChunkLog.GetU32(trailer, 16) != ChunkLog.Crc32(index, ChunkLog.Crc32(trailer.AsSpan(0, 16))))
        {
            return false;
        }

        for (var i = 0; i < count; i++)
        {
            var at = i * ChunkLog.IndexEntryBytes;
            _chunks.Add(new ChunkInfo(
                ChunkLog.GetU16(index, at + 8),
                ChunkLog.GetU32(index, at + 12),
                ChunkLog.GetU32(index, at + 16),
                (long)ChunkLog.GetU64(index, at),
                (int)ChunkLog.GetU32(index, at + 20)));
        }

        IsComplete = true;
        return true;
    }

    /// <summary>
    /// The chunks from the first byte: each header is read, its payload is checksummed in pieces, and the
    /// walk stops at the first byte that is not the start of a whole, intact chunk. Every offset is the point
    /// the chunk actually starts.
    /// </summary>
    private void Scan()
    {
        var header = new byte[ChunkLog.ChunkHeaderBytes];
        // Payloads are checksummed through a 64 KiB buffer so a large chunk is never loaded whole
        // during the scan.
        var buffer = new byte[1 << 16];
        var at = (long)ChunkLog.StartBytes;
        var available = _stream.Length;

        while (at + ChunkLog.ChunkHeaderBytes <= available)
        {
            if (ReadAt(at, header) != header.Length || ChunkLog.GetU32(header, 0) != ChunkLog.ChunkMagic)
            {
                break;
            }

            var length = ChunkLog.GetU32(header, 20);
            // A payload running past the end of the file is the chunk cut off by a crash, so the
            // scan ends there.
            if (at + ChunkLog.ChunkHeaderBytes + length > available)
            {
                break;
            }

            var crc = ChunkLog.Crc32(header.AsSpan(0, 24));
            var remaining = (long)length;
            var broken = false;
            _stream.Position = at + ChunkLog.ChunkHeaderBytes;
            while (remaining > 0 && !broken)
            {
                var read = _stream.Read(buffer, 0, (int)Math.Min(remaining, buffer.Length));
                if (read == 0)
                {
                    broken = true;
                    break;
                }

                crc = ChunkLog.Crc32(buffer.AsSpan(0, read), crc);
                remaining -= read;
            }

            // A checksum failure ends the scan rather than skipping, since a damaged length leaves
            // no trusted place to resume.
            if (broken || ChunkLog.GetU32(header, 24) != crc)
            {
                break;
            }

            _chunks.Add(new ChunkInfo(
                ChunkLog.GetU16(header, 4),
                ChunkLog.GetU32(header, 8),
                ChunkLog.GetU32(header, 12),
                at,
                (int)ChunkLog.GetU32(header, 16)));
            at += ChunkLog.ChunkHeaderBytes + length;
        }
    }
}
