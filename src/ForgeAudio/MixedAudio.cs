namespace ForgeAudio;

/// <summary>A cue's layers rendered into one clip's PCM: interleaved samples, channels, rate.</summary>
internal sealed record MixedAudio(float[] Samples, int Channels, int SampleRate);
