using ForgeCore;

namespace ForgeAudio;

/// <summary>Renders a layered cue into clips at load: one clip per distance band and variant, so a
/// play picks a finished clip instead of mixing live.</summary>
internal static class CueMix
{
    /// <summary>The cue's distance bands, split wherever a layer starts or stops being heard.</summary>
    internal static MixProfile[] Profiles(CueDefinition cue)
    {
        var edges = new SortedSet<float> { 0f, float.PositiveInfinity };
        foreach (var layer in cue.Layers)
        {
            edges.Add(layer.DistanceMin);
            edges.Add(layer.DistanceMax);
        }

        var bounds = edges.ToArray();
        var profiles = new MixProfile[bounds.Length - 1];
        for (var i = 0; i < profiles.Length; i++)
            profiles[i] = new MixProfile(bounds[i], bounds[i + 1], Active(cue, bounds[i], bounds[i + 1]).Any() ? 1f : 0f);
        return profiles;
    }

    /// <summary>As many variants as the layer with the most clips; a layer with fewer repeats its
    /// clips in turn.</summary>
    internal static int Variants(CueDefinition cue) => cue.Layers.Max(layer => layer.Clips.Length);

    private static IEnumerable<LayerDefinition> Active(CueDefinition cue, float min, float max) =>
        cue.Layers.Where(layer => layer.DistanceMin <= min && layer.DistanceMax >= max);

    /// <summary>Mixes the layers heard in the band, with the variant's clip of each: its range,
    /// pitch, offset, fades, low-pass and gain. The result runs at the first layer's rate, with the
    /// most channels any layer has.</summary>
    internal static MixedAudio Render(CueDefinition cue, MixProfile profile, int variant, Func<string, DecodedAudio> pcm)
    {
        var layers = Active(cue, profile.Min, profile.Max).ToArray();
        if (layers.Length == 0) throw new InvalidDataException("no layer is heard in this distance band.");
        var sources = layers.Select(layer => pcm(layer.Clips[variant % layer.Clips.Length])).ToArray();
        var rate = sources[0].SampleRate;
        var channels = sources.Max(source => source.Channels);

        // Each layer is first shaped on its own, then summed at its offset.
        var shaped = new float[layers.Length][];
        var starts = new int[layers.Length];
        var frames = 0;
        for (var i = 0; i < layers.Length; i++)
        {
            shaped[i] = Shape(cue, layers[i], sources[i], variant, i, rate, channels);
            starts[i] = (int)Math.Round(layers[i].OffsetMs / 1000.0 * rate);
            frames = Math.Max(frames, starts[i] + shaped[i].Length / channels);
        }

        // maxSeconds cuts the mix.
        if (cue.MaxSeconds > 0) frames = Math.Min(frames, (int)Math.Ceiling(cue.MaxSeconds * rate));
        if (frames <= 0) throw new InvalidDataException("the mix holds no audio.");
        var mixed = new float[(long)frames * channels];
        for (var i = 0; i < layers.Length; i++)
        {
            var at = (long)starts[i] * channels;
            var count = Math.Min(shaped[i].Length, mixed.Length - at);
            for (var s = 0; s < count; s++) mixed[at + s] += shaped[i][s] * profile.Gain;
        }

        return new MixedAudio(mixed, channels, rate);
    }

    /// <summary>One layer's clip: cut to its range, resampled for its pitch and the mix's rate,
    /// spread to the mix's channels, faded, low-passed and scaled by its gain.</summary>
    private static float[] Shape(CueDefinition cue, LayerDefinition layer, DecodedAudio source, int variant, int index, int rate, int channels)
    {
        var first = (int)Math.Min(source.Frames, Math.Round(layer.RangeStart * (double)source.SampleRate));
        var last = layer.RangeEnd < 0 ? source.Frames : (int)Math.Min(source.Frames, Math.Round(layer.RangeEnd * (double)source.SampleRate));
        if (last <= first) throw new InvalidDataException($"the range of '{layer.Clips[variant % layer.Clips.Length]}' lies past its end.");

        // A pitch range gives each variant its own fixed pitch, the same on every load.
        var pitch = layer.PitchMin == layer.PitchMax ? layer.PitchMin
            : layer.PitchMin + (layer.PitchMax - layer.PitchMin) * (float)DeterministicRandom.Unit(Fnv.Hash64(cue.Name), (ulong)(variant * 64 + index));
        var step = pitch * source.SampleRate / (double)rate;
        var frames = (int)Math.Floor((last - first - 1) / step) + 1;
        var output = new float[(long)frames * channels];
        for (var f = 0; f < frames; f++)
        {
            var position = first + f * step;
            var left = (int)position;
            var right = Math.Min(left + 1, last - 1);
            var t = (float)(position - left);
            for (var c = 0; c < channels; c++)
            {
                // A mono source feeds every channel.
                var sc = Math.Min(c, source.Channels - 1);
                var a = source.Samples[left * source.Channels + sc];
                var b = source.Samples[right * source.Channels + sc];
                output[f * channels + c] = a + (b - a) * t;
            }
        }

        var fadeIn = (int)(layer.FadeInMs / 1000f * rate);
        var fadeOut = (int)(layer.FadeOutMs / 1000f * rate);
        // One-pole low-pass per channel.
        var alpha = layer.LowpassHz > 0 ? 1f - MathF.Exp(-2f * MathF.PI * layer.LowpassHz / rate) : 1f;
        var state = new float[channels];
        for (var f = 0; f < frames; f++)
        {
            var gain = layer.Gain;
            if (fadeIn > 0 && f < fadeIn) gain *= f / (float)fadeIn;
            if (fadeOut > 0 && frames - f <= fadeOut) gain *= (frames - f - 1) / (float)fadeOut;
            for (var c = 0; c < channels; c++)
            {
                var i = f * channels + c;
                state[c] += alpha * (output[i] - state[c]);
                output[i] = state[c] * gain;
            }
        }

        return output;
    }

    /// <summary>Whether the mix's samples still fit the decoded budget.</summary>
    internal static bool Fits(long decodedBytes, MixedAudio mixed, long limit) => decodedBytes + mixed.Samples.Length * 4L <= limit;
}
