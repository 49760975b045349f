namespace ForgeAudio;

/// <summary>PCM of a clip: interleaved float samples, their channel count and sample rate.</summary>
internal sealed class DecodedAudio
{
    internal DecodedAudio(float[] samples, int channels, int sampleRate)
    {
        Samples = samples;
        Channels = channels;
        SampleRate = sampleRate;
    }

    internal float[] Samples { get; }
    internal int Channels { get; }
    internal int SampleRate { get; }

    /// <summary>Samples per channel.</summary>
    internal int Frames => Samples.Length / Channels;
}
