using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeAudio;

/// <summary>Puts decoded PCM into Unity clips.</summary>
internal static class ClipUpload
{
    /// <summary>Set when Unity's clips cannot take data; every load then fails with it.</summary>
    internal static AudioFailure? Failure { get; private set; }

    /// <summary>Checks once, at start-up, that a clip takes and gives back samples.</summary>
    internal static void Initialize()
    {
        Failure = null;
        AudioClip? probe = null;
        try
        {
            probe = AudioClip.Create("ForgeAudio.probe", 4, 1, 48000, false);
            if (probe == null) throw new InvalidOperationException("Unity returned no clip.");
            var written = new Il2CppStructArray<float>(new[] { 0.25f, -0.5f, 0.75f, -1f });
            var read = new Il2CppStructArray<float>(4);
            if (!probe.SetData(written, 0) || !probe.GetData(read, 0) || read[0] != 0.25f || read[3] != -1f)
                throw new InvalidOperationException("a clip did not give back the samples put in it.");
        }
        catch (Exception e)
        {
            Failure = new AudioFailure(AudioError.EnvironmentUnavailable, "Unity's audio clips cannot be filled: " + e.Message);
        }
        finally
        {
            if (probe != null) UnityEngine.Object.Destroy(probe);
        }
    }

    /// <summary>Copies the PCM into the clip, which must be made to its size.</summary>
    internal static void SetData(AudioClip clip, DecodedAudio audio)
    {
        if (!clip.SetData(new Il2CppStructArray<float>(audio.Samples), 0))
            throw new InvalidDataException("Unity refused the clip's samples.");
    }
}
