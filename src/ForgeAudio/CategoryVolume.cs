namespace ForgeAudio;

/// <summary>The gain of one category: the game's own sliders times the kit's.</summary>
internal static class CategoryVolume
{
    /// <summary>Music follows the game's music slider, voices its dialogue slider, and every other
    /// category its sound-effects slider; all under the game's master and the kit's master and
    /// category volumes. Muted while the game is in the background and set to mute there.</summary>
    internal static float Map(AudioCategory category, float master, float sfx, float music, float dialogue,
        bool muteBackground, bool focused, float kitMaster, float kitVolume)
    {
        if (muteBackground && !focused) return 0f;
        var game = category switch
        {
            AudioCategory.Music => music,
            AudioCategory.Voice => dialogue,
            _ => sfx,
        };
        return Math.Clamp(master, 0f, 1f) * Math.Clamp(game, 0f, 1f) * Math.Clamp(kitMaster, 0f, 1f) * Math.Clamp(kitVolume, 0f, 1f);
    }
}
