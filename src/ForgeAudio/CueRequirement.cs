namespace ForgeAudio;

/// <summary>Which of the cues a mod requires a library lacks.</summary>
internal static class CueRequirement
{
    /// <summary>The missing cues, comma-separated, or null when every one is there.</summary>
    internal static string? Missing(Func<string, bool> has, string[] cues)
    {
        var missing = (cues ?? []).Where(cue => !has(cue)).ToArray();
        return missing.Length == 0 ? null : string.Join(", ", missing);
    }
}
