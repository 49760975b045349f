namespace ForgeVisual;

/// <summary>
/// Remembers a field's original value and what was last written to it, so a writer can tell
/// whether someone else has changed the field since.
/// </summary>
public struct FieldReceipt<T> where T : struct
{
    public readonly T Original;
    private T _last;
    /// <summary>
    /// With null, EqualityComparer&lt;T&gt;.Default decides equality.
    /// </summary>
    private readonly Func<T, T, bool>? _equal;
    private bool _written;
    private bool _lost;

    public FieldReceipt(T original, Func<T, T, bool>? equal = null)
    {
        _last = Original = original;
        _equal = equal;
        _written = _lost = false;
    }

    /// <summary>Whether the field still holds what this receipt placed; <paramref name="current"/>
    /// is read once by the caller. False once it holds anything else, for good.</summary>
    public bool Accepts(T current)
    {
        // The comparison is against the last value read back, not the one asked for, so a field
        // that adjusts what it is given still matches.
        if (!(_equal?.Invoke(current, _last) ?? EqualityComparer<T>.Default.Equals(current, _last)))
            _lost = true;
        // Once set, _lost never clears.
        return !_lost;
    }

    /// <summary>Call after every write with what it read back.</summary>
    public void Written(T current)
    {
        _last = current;
        // Release refuses until something has been written, so an untouched field is never reset.
        _written = true;
    }

    /// <summary>True when the field is unchanged since the last write and something was written:
    /// the caller puts <see cref="Original"/> back and keeps everything else it holds.</summary>
    public bool Release(T current) => Accepts(current) && _written;
}
