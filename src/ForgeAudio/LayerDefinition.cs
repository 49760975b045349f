namespace ForgeAudio;

/// <summary>One layer of a cue: its clips (one per variant) and how it is shaped into the mix.
/// The defaults are an unshaped layer: the whole clip, at once, at gain and pitch 1, at every
/// distance.</summary>
internal sealed class LayerDefinition
{
    internal string[] Clips = [];
    internal float OffsetMs;
    internal float Gain = 1f;
    /// <summary>Seconds into the clip.</summary>
    internal float RangeStart;
    /// <summary>Negative: to the clip's end.</summary>
    internal float RangeEnd = -1f;
    internal float FadeInMs, FadeOutMs;
    internal float PitchMin = 1f, PitchMax = 1f;
    internal float DistanceMin;
    internal float DistanceMax = float.PositiveInfinity;
    /// <summary>0: no low-pass filter.</summary>
    internal float LowpassHz;

    /// <summary>Whether the layer is the clip as it is, its gain aside.</summary>
    internal bool Plain => OffsetMs == 0 && RangeStart == 0 && RangeEnd < 0 && FadeInMs == 0 && FadeOutMs == 0 &&
                           PitchMin == 1 && PitchMax == 1 && DistanceMin == 0 && float.IsPositiveInfinity(DistanceMax) && LowpassHz == 0;
}
