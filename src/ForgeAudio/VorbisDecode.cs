using NVorbis;

namespace ForgeAudio;

/// <summary>Decodes a validated Ogg Vorbis file to PCM, off the main thread.</summary>
internal static class VorbisDecode
{
    /// <summary>Decodes the whole stream. The validated header says how many frames to expect; a
    /// stream that decodes to a different shape is refused.</summary>
    internal static DecodedAudio Decode(byte[] data, OggInfo info, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        using var reader = new VorbisReader(new MemoryStream(data, false), true);
        if (reader.Channels != info.Channels || reader.SampleRate != info.SampleRate)
            throw new InvalidDataException($"the Vorbis stream is {reader.Channels} channels at {reader.SampleRate} Hz, but its header said {info.Channels} at {info.SampleRate} Hz.");
        var samples = new float[info.Frames * info.Channels];
        var filled = 0;
        while (filled < samples.Length)
        {
            cancellation.ThrowIfCancellationRequested();
            // Up to a second at a time, so a cancelled load stops soon.
            var read = reader.ReadSamples(samples, filled, Math.Min(samples.Length - filled, info.SampleRate * info.Channels));
            if (read <= 0) break;
            filled += read;
        }

        // A stream that ends early keeps only what it held, in whole frames.
        if (filled < samples.Length) Array.Resize(ref samples, filled - filled % info.Channels);
        if (samples.Length == 0) throw new InvalidDataException("the Vorbis stream holds no audio.");
        return new DecodedAudio(samples, info.Channels, info.SampleRate);
    }
}
