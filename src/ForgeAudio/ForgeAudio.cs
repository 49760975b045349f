/*
 * Checks the raw bytes of an Ogg Vorbis file against size, format and length limits, and keeps
 * case-insensitive tables of cues, buses and failures. Ogg first reads the Vorbis identification
 * header on the first page. It then walks every page in turn, so that the last sample position
 * seen gives the frame count returned in OggInfo. Catalog's file lists are rebuilt from the cue
 * table on each read.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Text;
using Agents;
using ForgeCore;
using UnityEngine;

namespace ForgeAudio;

/// <summary>
/// Channel count, sample rate and length of a validated Ogg Vorbis file.
/// </summary>
internal readonly record struct OggInfo(int Channels, int SampleRate, long Frames)
{
    /// <summary>
    /// Four bytes per sample per channel; 60 s of 48 kHz stereo is 2,880,000 frames, or 23,040,000
    /// bytes.
    /// </summary>
    internal long DecodedBytes => Frames * Channels * 4L;
}

internal static class AssetValidation
{
    /// <summary>
    /// Shifts give 64 MiB, 512 MiB and 256 MiB.
    /// </summary>
    internal const int MaxFileBytes = 64 << 20;
    internal const long MaxDecodedBytes = 512L << 20;
    internal const long MaxCompressedCache = 256L << 20;

    /// <summary>
    /// The duration cap is the smaller of maxSeconds and 3600.
    /// </summary>
    internal static Result<OggInfo> Ogg(byte[] bytes, double maxSeconds = 3600)
    {
        if (bytes.Length > MaxFileBytes)
            return Result<OggInfo>.Fail(AudioError.AssetLimit, "file exceeds 64 MiB.");
        // 58 bytes is the smallest file that holds a 27-byte page header, one segment entry and
        // the 30-byte identification packet.
        if (bytes.Length < 58 || bytes[0] != 79 || bytes[1] != 103 || bytes[2] != 103 || bytes[3] != 83 || bytes[4] != 0 || bytes[26] < 1)
            return Result<OggInfo>.Fail(AudioError.UnsupportedCodec, "not an Ogg file (convert it with convert_audio.py).");
        // An Ogg container may also carry Opus, video or still-picture streams,
        // so the first stream must be identified as Vorbis.
        var identification = 27 + bytes[26];
        // The identification packet starts right after the first page's segment table and must
        // have type 1.
        if (identification + 30 > bytes.Length || bytes[identification] != 1 || Encoding.ASCII.GetString(bytes, identification + 1, 6) != "vorbis")
            return Result<OggInfo>.Fail(AudioError.UnsupportedCodec, "Ogg but its first stream is not Vorbis audio (Opus, or a video or picture stream; only Ogg Vorbis plays).");
        var channels = bytes[identification + 11];
        var sampleRate = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(identification + 12));
        // Vorbis version must be zero, and the packet's last byte, the framing flag, must be 1.
        if (channels is < 1 or > 2 || sampleRate is < 8000 or > 192000 || System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(identification + 7)) != 0 || bytes[identification + 29] != 1)
            return Result<OggInfo>.Fail(AudioError.UnsupportedCodec, "expected mono or stereo Vorbis at 8 to 192 kHz.");

        // Every later page must carry the same stream serial as the first page, and page numbers
        // must count up from zero, so a chained or interleaved stream fails here.
        var serial = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(14));
        var offset = 0;
        uint pageNumber = 0;
        ulong granule = 0;
        var ended = false;
        while (offset < bytes.Length)
        {
            // Any page after one flagged as end of stream is rejected.
            if (ended || bytes.Length - offset < 27 || bytes[offset] != 79 || bytes[offset + 1] != 103 || bytes[offset + 2] != 103 || bytes[offset + 3] != 83 || bytes[offset + 4] != 0 ||
                System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 14)) != serial || System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 18)) != pageNumber++)
                return Result<OggInfo>.Fail(AudioError.UnsupportedCodec, "invalid or chained Ogg pages (one Vorbis stream is required).");
            var headerType = bytes[offset + 5];
            // Only the first page may carry the beginning-of-stream flag, and it may also be
            // flagged as the end.
            if ((offset == 0 && headerType is not (2 or 6)) || (offset > 0 && (headerType & 2) != 0))
                return Result<OggInfo>.Fail(AudioError.UnsupportedCodec, "invalid Ogg beginning-of-stream flag.");

            var segmentCount = bytes[offset + 26];
            var bodyStart = offset + 27 + segmentCount;
            if (bodyStart > bytes.Length)
                return Result<OggInfo>.Fail(AudioError.UnsupportedCodec, "truncated Ogg segment table.");
            var bodyLength = 0;
            for (var segment = 0; segment < segmentCount; segment++)
                bodyLength += bytes[offset + 27 + segment];
            // The body length is the sum of the segment lacing values, at most 255 × 255 bytes.
            if (bodyLength > bytes.Length - bodyStart || (offset == 0 && bodyLength < 30))
                return Result<OggInfo>.Fail(AudioError.UnsupportedCodec, "truncated Ogg page.");
            var sample = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(offset + 6));
            // All ones marks a page on which no packet ends, and it is skipped.
            if (sample != ulong.MaxValue)
            {
                if (sample < granule)
                    return Result<OggInfo>.Fail(AudioError.UnsupportedCodec, "non-monotonic Vorbis sample positions.");
                granule = sample;
                // For stereo, the decoded cap allows 67,108,864 frames, about 1,398 s at 48 kHz.
                if (granule > sampleRate * Math.Min(maxSeconds, 3600) || granule > (ulong)(MaxDecodedBytes / channels / 4))
                    return Result<OggInfo>.Fail(AudioError.AssetLimit, $"longer than {Math.Min(maxSeconds, 3600).ToString(System.Globalization.CultureInfo.InvariantCulture)} s or over {MaxDecodedBytes >> 20} MiB of decoded audio.");
            }

            ended = (headerType & 4) != 0;
            offset = bodyStart + bodyLength;
        }
        // Success needs both an end-of-stream page and a nonzero final position.
        return ended && granule > 0 ? Result<OggInfo>.Ok(new((int)channels, (int)sampleRate, (long)granule)) : Result<OggInfo>.Fail(AudioError.UnsupportedCodec, "Ogg stream is truncated (no final page).");
    }
}

internal sealed class Catalog
{
    /// <summary>
    /// Cue, bus and failure names match regardless of case.
    /// </summary>
    internal readonly System.Collections.Generic.Dictionary<string, CueDefinition> Cues =
        new(StringComparer.OrdinalIgnoreCase);
    internal readonly System.Collections.Generic.Dictionary<string, BusDefinition> Buses =
        new(StringComparer.OrdinalIgnoreCase);
    internal readonly System.Collections.Generic.Dictionary<string, AudioFailure> Failures =
        new(StringComparer.OrdinalIgnoreCase);
    internal AudioFailure? Error;

    /// <summary>
    /// Each clip appears once, sorted without regard to case, however many cues use it.
    /// </summary>
    internal string[] Files => Cues.Values.SelectMany(cue => cue.Clips)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
        .ToArray();
    internal System.Collections.Generic.HashSet<string> DirectFiles => new(
        Cues.Values.Where(cue => cue.IsDirect).SelectMany(cue => cue.Clips),
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A clip used by both direct and mixed cues is in both sets.
    /// </summary>
    internal System.Collections.Generic.HashSet<string> MixedFiles => new(
        Cues.Values.Where(cue => !cue.IsDirect).SelectMany(cue => cue.Clips),
        StringComparer.OrdinalIgnoreCase);
}
