// Stand-in for Unity's AudioSource, written from ForgeCore's callers. There is no sound device: a source holds what
// is set on it, and Play/Stop only change isPlaying.
namespace UnityEngine;

public class AudioSource : Behaviour
{
    public AudioSource(nint pointer) : base(pointer)
    {
    }

    public AudioSource() : base(0)
    {
    }

    public AudioClip clip { get; set; }

    public float volume { get; set; } = 1f;

    public float pitch { get; set; } = 1f;

    public bool loop { get; set; }

    /// <summary>0 is 2D, 1 fully 3D.</summary>
    public float spatialBlend { get; set; }

    public float dopplerLevel { get; set; } = 1f;

    public float spread { get; set; }

    public float minDistance { get; set; } = 1f;

    public float maxDistance { get; set; } = 500f;

    public bool playOnAwake { get; set; } = true;

    /// <summary>The playback position in seconds.</summary>
    public float time { get; set; }

    public bool isPlaying { get; private set; }

    public void Play() => isPlaying = clip != null;

    public void Stop() => isPlaying = false;
}
