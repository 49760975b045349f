using System;
using System.Globalization;

namespace ForgeCore;

/// <summary>The three seeds a generated level consumes, carried together.</summary>
public readonly record struct LevelSeeds(int BuildSeed, int HostIdSeed, int SessionSeed);

/// <summary>
/// Identifies a normal level by rundown, tier and index, written as a coordinate such as "1-A1".
/// </summary>
public readonly record struct LevelId(uint RundownId, int Tier, int Index)
{
    /// <summary>The level's coordinate: rundown, a dash, the tier letter and the one-based index.</summary>
    public string Coordinate =>
        RundownId.ToString(CultureInfo.InvariantCulture) + "-"
        + ((char)('A' + Tier - 1)).ToString()
        + (Index + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>Whether the rundown is set, the tier is A to E and the index is not negative.</summary>
    public bool IsValid => RundownId != 0u && Tier >= 1 && Tier <= 5 && Index >= 0;

    /// <summary>Reads a coordinate such as "1-A1"; the tier letter may be lower case.</summary>
    public static bool TryParse(string text, out LevelId id)
    {
        id = default;
        if (text == null)
            return false;

        int dash = text.IndexOf('-');
        // A dash at 0 or a missing dash leaves no rundown. The tail needs a letter and a digit, so
        // "1-A" fails.
        if (dash <= 0 || dash + 2 >= text.Length)
            return false;

        // NumberStyles.None rejects signs, spaces and separators, and an overflowing rundown fails
        // the parse.
        if (!uint.TryParse(text.AsSpan(0, dash), NumberStyles.None, CultureInfo.InvariantCulture, out uint rundown))
            return false;

        char tierLetter = char.ToUpperInvariant(text[dash + 1]);
        if (tierLetter < 'A' || tierLetter > 'E')
            return false;

        // The text index is one-based, so "1-A0" fails, and "1-B3" gives tier 2, index 2.
        if (!int.TryParse(text.AsSpan(dash + 2), NumberStyles.None, CultureInfo.InvariantCulture, out int number) || number < 1)
            return false;

        LevelId parsed = new LevelId(rundown, tierLetter - 'A' + 1, number - 1);
        // This catches rundown 0, as in "0-A1".
        if (!parsed.IsValid)
            return false;

        id = parsed;
        return true;
    }
}
