namespace ForgeAudio;

/// <summary>Where a library's prewarm stands: its one-shot cues, walked one at a time.</summary>
internal sealed class PrewarmProgress
{
    private readonly string _identity;
    private readonly string[] _cues;
    private int _next;

    internal PrewarmProgress(string identity, IEnumerable<string> cues)
    {
        _identity = identity;
        _cues = cues.ToArray();
    }

    /// <summary>The one-shot cues, by name; loops are left to their first play.</summary>
    internal static IEnumerable<string> OneShots(IEnumerable<CueDefinition> definitions) =>
        definitions.Where(definition => !definition.Loop).Select(definition => definition.Name).OrderBy(name => name, StringComparer.OrdinalIgnoreCase);

    /// <summary>The cue to play next; null once every one was played or given up.</summary>
    internal string? Current => Done ? null : _cues[_next];

    internal bool Done => _next >= _cues.Length;

    /// <summary>Takes the outcome of the current cue's play: prepared and given-up cues are passed,
    /// a wait plays the same cue again. A given-up cue is the one outcome worth a warning.</summary>
    internal string? Report(PrewarmStep step, string detail)
    {
        if (Done || step == PrewarmStep.Wait) return null;
        var cue = _cues[_next++];
        return step == PrewarmStep.GaveUp ? $"{_identity}: cue '{cue}' could not be prewarmed ({detail})." : null;
    }
}
