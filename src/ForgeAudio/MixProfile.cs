namespace ForgeAudio;

/// <summary>A distance band of a mixed cue: from Min (inclusive) to Max (exclusive) metres, the
/// listener hears the layers whose distance covers the band. Gain 0 marks a band no layer
/// covers.</summary>
internal readonly record struct MixProfile(float Min, float Max, float Gain)
{
    internal bool Silent => Gain <= 0f;

    internal bool Holds(float distance) => distance >= Min && distance < Max;
}
