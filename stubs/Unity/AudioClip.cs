// Stand-in for Unity's AudioClip, written from ForgeCore's callers: it keeps its samples (interleaved), so what the
// code uploaded can be read back. Nothing plays.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class AudioClip : Object
{
    private float[] _data = new float[0];

    public AudioClip(nint pointer) : base(pointer)
    {
    }

    public AudioClip() : base(0)
    {
    }

    /// <summary>Frames: samples per channel.</summary>
    public int samples { get; private set; }

    public int channels { get; private set; }

    public int frequency { get; private set; }

    /// <summary>Seconds.</summary>
    public float length => frequency > 0 ? (float)samples / frequency : 0f;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new()
    {
        name = name,
        samples = lengthSamples,
        channels = channels,
        frequency = frequency,
        _data = new float[lengthSamples * channels],
    };

    internal override Object Copy()
    {
        var copy = (AudioClip)base.Copy();
        copy._data = (float[])_data.Clone();
        return copy;
    }

    /// <summary>Writes interleaved samples from the frame offsetSamples on; false when they run past the end.</summary>
    public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
    {
        var start = offsetSamples * channels;
        if (offsetSamples < 0 || start + data.Length > _data.Length)
            return false;
        for (var i = 0; i < data.Length; i++)
            _data[start + i] = data[i];
        return true;
    }

    /// <summary>Reads interleaved samples from the frame offsetSamples on; false when they run past the end.</summary>
    public bool GetData(Il2CppStructArray<float> data, int offsetSamples)
    {
        var start = offsetSamples * channels;
        if (offsetSamples < 0 || start + data.Length > _data.Length)
            return false;
        for (var i = 0; i < data.Length; i++)
            data[i] = _data[start + i];
        return true;
    }
}
