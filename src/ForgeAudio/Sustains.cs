using ForgeCore;

namespace ForgeAudio;

/// <summary>The sustains in force: each frame a sustain whose condition fails is stopped, and one
/// whose voice has ended is played again on its owner.</summary>
internal static class Sustains
{
    private static readonly List<AudioSustain> Live = new();

    internal static void Add(AudioSustain sustain) => Live.Add(sustain);

    /// <summary>Ends the sustain and stops its voice over the fade; a second End does nothing.</summary>
    internal static void End(AudioSustain sustain, float fadeSeconds)
    {
        if (!sustain.IsActive) return;
        sustain.IsActive = false;
        Live.Remove(sustain);
        sustain.Voice?.Stop(fadeSeconds);
    }

    internal static void Tick()
    {
        foreach (var sustain in Live.ToArray())
        {
            if (!sustain.IsActive) continue;
            // Nothing left to play on, or nothing left to play: stopped at once.
            if (sustain.Library.IsDisposed || NativeObjects.Gone(sustain.Owner))
            {
                End(sustain, 0);
                continue;
            }

            bool keep;
            try { keep = sustain.KeepWhile?.Invoke() ?? true; }
            catch (Exception e)
            {
                // A condition that throws ends its sustain, reported once.
                AudioLog.Report("sustain-condition-" + sustain.Library.Identity + "/" + sustain.Cue, AudioError.CallbackFailed,
                    $"{sustain.Library.Identity}: the condition of the sustained cue '{sustain.Cue}' failed: {e}");
                keep = false;
            }

            if (!keep)
            {
                End(sustain, 0.15f);
                continue;
            }

            // A one-shot that ended, or a voice that was never accepted, is played again.
            if (sustain.Voice is not { State: not PlaybackState.Ended })
                sustain.Voice = sustain.Library.Play(sustain.Cue, sustain.Owner, sustain.Options).Handle;
        }
    }

    internal static void Clear()
    {
        foreach (var sustain in Live.ToArray()) End(sustain, 0);
    }
}
