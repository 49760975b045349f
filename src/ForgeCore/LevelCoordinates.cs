using System;
using System.Globalization;

namespace ForgeCore;

// A level's identity without the game present.
//
// Tier runs A=1..E=5, and `Index` is zero-based: "level two" is `Index == 1`
// because humans count from one and the field does not. That off-by-one is the
// whole reason this type exists once rather than once per place that has to
// count.
/// <summary>
/// A level's identity as stored - rundown, tier, zero-based index - with the
/// off-by-one resolved in one place.
/// </summary>
public readonly record struct LevelId(uint RundownId, int Tier, int Index)
{
    /// <summary>
    /// The screen form the player sees: digits, a letter, one-based level.
    /// </summary>
    public string Coordinate
    {
        // For example, RundownId 3, Tier 2, Index 0 reads "3-B1". A tier outside 1..5 yields a
        // character other than A..E, so check IsValid first.
        get => RundownId.ToString(CultureInfo.InvariantCulture) + '-' + (char)('A' + Tier - 1) + (Index + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>False for a zero rundown, a tier outside A..E or a negative index.</summary>
    public bool IsValid => RundownId != 0 && Tier is >= 1 and <= 5 && Index >= 0;

    public static bool TryParse(string? text, out LevelId id)
    {
        id = default;
        if (text is null)
        {
            return false;
        }

        int dash = text.IndexOf('-');
        // A dash at position 0 leaves no rundown. The text also needs at least a letter and one
        // digit after the dash.
        if (dash <= 0 || dash + 2 >= text.Length)
        {
            return false;
        }

        // NumberStyles.None refuses signs, spaces and separators, so "+3" and " 3" fail.
        if (!uint.TryParse(text.AsSpan(0, dash), NumberStyles.None, CultureInfo.InvariantCulture, out uint rundown))
        {
            return false;
        }

        // Lowercase letters are accepted: "3-b1" parses like "3-B1".
        char letter = char.ToUpperInvariant(text[dash + 1]);
        if (letter is < 'A' or > 'E')
        {
            return false;
        }

        if (!int.TryParse(text.AsSpan(dash + 2), NumberStyles.None, CultureInfo.InvariantCulture, out int number) || number < 1)
        {
            return false;
        }

        // For example, "3-B1" gives Tier 2 and Index 0. The one-based level becomes zero-based
        // here.
        LevelId parsed = new(rundown, letter - 'A' + 1, number - 1);
        // This is what turns away a zero rundown such as "0-A1".
        if (!parsed.IsValid)
        {
            return false;
        }

        id = parsed;
        return true;
    }
}

// Three different numbers, and a mod that conflates them produces a world that
// differs from the one the host generated - silently, which is the worst way to
// differ.
/// <summary>
/// The three quantities that readily get conflated, which produces a world
/// that differs from the one a host generated - silently.
/// </summary>
public readonly record struct LevelSeeds(int BuildSeed, int HostIdSeed, int SessionSeed);
