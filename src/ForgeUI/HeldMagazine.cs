using System;

namespace ForgeUI;

/// <summary>The magazine the corner shows: the wielded slot's, or unlimited when it has none.</summary>
public readonly struct HeldMagazine
{
    private HeldMagazine(bool limited, int clip, int clipSize)
    {
        Limited = limited;
        Clip = clip;
        ClipSize = clipSize;
    }

    /// <summary>No magazine to count: the wielded item runs for ever, or nothing is wielded.</summary>
    public static HeldMagazine Unlimited => new(false, -1, -1);

    /// <summary>Whether the magazine has a count.</summary>
    public bool Limited { get; }

    /// <summary>Rounds in it; -1 when unlimited.</summary>
    public int Clip { get; }

    /// <summary>What it holds full; -1 when not known.</summary>
    public int ClipSize { get; }

    /// <summary>The first wielded slot with a counted magazine, else unlimited.</summary>
    internal static HeldMagazine Pick(ReadOnlySpan<SlotFacts> facts)
    {
        foreach (var fact in facts)
        {
            if (!fact.Selected) continue;
            return fact.Infinite || fact.Clip < 0 ? Unlimited : new HeldMagazine(true, fact.Clip, fact.ClipSize);
        }
        return Unlimited;
    }
}
