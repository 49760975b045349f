namespace ForgeAudio;

/// <summary>Where every file of the kit reports a failure. Plugin.Load sets the sink, which logs
/// each key once; before that, reports are dropped.</summary>
internal static class AudioLog
{
    internal static Action<string, AudioFailure>? Sink;

    /// <summary>A report without a key is keyed by its code and text, so the same failure is
    /// logged once and a different one is logged too.</summary>
    internal static void Report(AudioFailure failure) => Report(failure.Code + ":" + failure.Detail, failure);

    internal static void Report(AudioError code, string detail) => Report(new AudioFailure(code, detail));

    internal static void Report(string key, AudioError code, string detail) => Report(key, new AudioFailure(code, detail));

    private static void Report(string key, AudioFailure failure)
    {
        // A throwing sink must not break the caller's audio work.
        try { Sink?.Invoke(key, failure); }
        catch (Exception) { }
    }
}
