using System;

namespace ForgeUI;

/// <summary>
/// The world things the player is about to pick up, read from the game rather
/// than rebuilt, and refreshed on a short interval.
/// </summary>
public sealed class GamePickups
{
    // At most this many items are kept.
    private const int Max = 8;
    /// <summary>
    /// The refresh interval in seconds: at most ten reads a second.
    /// </summary>
    private const float Every = 0.1f;

    private float _next;
    private readonly nint[] _items = new nint[Max];
    private readonly string[] _texts = new string[Max];

    internal GamePickups()
    {
        // Starting every slot at "" means a shown text is never null.
        for (var i = 0; i < Max; i++)
            _texts[i] = "";
    }

    /// <summary>Raised when what can be picked up changes.</summary>
    public event Action? Changed;

    /// <summary>Bumps every time the shown set changes.</summary>
    public int Version { get; private set; }

    /// <summary>How many items are shown, 0 to 8.</summary>
    public int Count { get; private set; }

    /// <summary>What item <paramref name="index"/> reads as, as the game wrote it.</summary>
    public string Text(int index)
    {
        if ((uint)index >= (uint)Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        return _texts[index];
    }
}
