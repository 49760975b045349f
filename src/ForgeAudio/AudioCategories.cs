namespace ForgeAudio;

/// <summary>The nine sound categories: their config keys, what each holds, and their names in
/// cues.forge.</summary>
internal static class AudioCategories
{
    /// <summary>The keys under [Volume] in the config file, one per AudioCategory in its order.</summary>
    internal static readonly string[] Names =
        { "UI", "Weapons", "Explosions", "Debris", "Ambience", "Voices", "Vehicles", "Devices", "Music" };

    /// <summary>What each category holds, for the config file's descriptions.</summary>
    internal static readonly string[] Meanings =
    {
        "menu and interface sounds", "weapon sounds", "explosions", "debris and impact sounds", "ambient sounds",
        "voices", "vehicle sounds", "device and machine sounds", "music",
    };

    /// <summary>The category names cues.forge accepts, for its messages.</summary>
    internal static readonly string Known = string.Join(", ", Enum.GetNames<AudioCategory>().Select(name => name.ToLowerInvariant()));

    /// <summary>A cues.forge category name, in any letter case.</summary>
    internal static bool TryParse(string name, out AudioCategory category)
    {
        // Enum.TryParse would also take numbers; only the names are categories.
        foreach (var value in Enum.GetValues<AudioCategory>())
            if (string.Equals(value.ToString(), name, StringComparison.OrdinalIgnoreCase))
            {
                category = value;
                return true;
            }

        category = default;
        return false;
    }

    /// <summary>The category's bit in a mask of categories.</summary>
    internal static int Bit(AudioCategory category) => 1 << (int)category;
}
