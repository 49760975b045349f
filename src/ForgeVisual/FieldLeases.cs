namespace ForgeVisual;

/// <summary>
/// Lets more than one holder drive the same field. Each claim is an entry with its own value;
/// the field moves toward the value of the holder added last, and goes back to what it held
/// before once no holder is left. If anything else writes the field meanwhile, the leases are
/// cut and the field is left alone.
/// </summary>
sealed class FieldLeases<T> where T : struct
{
    /// <summary>
    /// This is the handle a holder keeps. Alive turns false on Drop or Abandon, and such an entry
    /// is never reused.
    /// </summary>
    internal sealed class Entry
    {
        internal T Value;
        public bool Alive { get; internal set; }
    }

    private readonly Func<T> _read;
    private readonly Action<T> _write;
    private readonly Func<T, T, float, T> _lerp;
    private readonly Func<T, T, bool>? _equal;

    /// <summary>
    /// The receipt is a mutable struct, so it is updated in place here. A copy would lose _last and
    /// _lost.
    /// </summary>
    private FieldReceipt<T> _receipt;
    private T _original, _from, _to;
    private float _seconds, _elapsed;
    private bool _live, _moving;
    private readonly List<Entry> _stack = new();

    public FieldLeases(Func<T> read, Action<T> write, Func<T, T, float, T> lerp,
        Func<T, T, bool>? equal = null)
    {
        _read = read;
        _write = write;
        _lerp = lerp;
        _equal = equal;
    }

    public bool Live => _live;
    public bool Moving => _moving;

    /// <summary>What the field holds without any lease: the value found when the first lease
    /// was taken, or the field itself when none is live.</summary>
    public T Native => _live ? _original : _read();

    /// <summary>Whether <paramref name="entry"/> is alive and the field still holds what the
    /// leases placed. False when it was cut, dropped or stolen.</summary>
    public bool Owns(Entry entry) => entry.Alive && _live && _receipt.Accepts(_read());

    /// <summary>Takes the field for <paramref name="value"/> over <paramref name="seconds"/>,
    /// reusing <paramref name="entry"/> while it is still alive.</summary>
    public Entry Hold(Entry? entry, T value, float seconds)
    {
        // Holding an alive entry again moves it to the top.
        if (entry is { Alive: true }) _stack.Remove(entry);
        else entry = new Entry();
        // The original is read only when the first lease starts, so later leases never overwrite
        // it.
        if (!_live)
        {
            _original = _read();
            _receipt = new FieldReceipt<T>(_original, _equal);
            _live = true;
        }
        entry.Value = value;
        entry.Alive = true;
        _stack.Add(entry);
        Go(seconds);
        return entry;
    }

    /// <summary>Gives the lease up: the field moves to the next holder's value, or back to its
    /// original once none is left, at once when <paramref name="seconds"/> is zero. An entry
    /// that is no longer alive costs nothing.</summary>
    public void Drop(Entry entry, float seconds)
    {
        if (!entry.Alive) return;
        entry.Alive = false;
        _stack.Remove(entry);
        if (!_live) return;
        // With time to spare, the field instead moves back, and Tick frees it on arrival.
        if (_stack.Count == 0 && seconds <= 0)
        {
            // The original goes back only if the field still holds what was last written.
            if (_receipt.Release(_read()))
                _write(_original);
            _live = _moving = false;
        }
        else Go(seconds);
    }

    /// <summary>Advances the move by <paramref name="deltaSeconds"/>. Arrival frees the field
    /// once the last holder is gone.</summary>
    public void Tick(float deltaSeconds)
    {
        if (!_moving) return;
        // A negative delta counts as no time.
        _elapsed += Math.Max(0f, deltaSeconds);
        var done = _elapsed >= _seconds;
        // Arrival writes the target exactly rather than a lerp at 1. Apply may abandon, which
        // clears _live.
        Apply(done ? _to : _lerp(_from, _to, _elapsed / _seconds));
        if (!done || !_live) return;
        _moving = false;
        if (_stack.Count == 0) _live = false;
    }

    /// <summary>Cuts every lease and leaves the field as it stands.</summary>
    public void Abandon()
    {
        // The field is not restored.
        foreach (var lease in _stack) lease.Alive = false;
        _stack.Clear();
        _live = _moving = false;
    }

    /// <summary>Moves toward what the top holder asks for, from where the field stands.</summary>
    private void Go(float seconds)
    {
        _from = _read();
        // An empty stack heads back to the original value.
        _to = _stack.Count > 0 ? _stack[^1].Value : _original;
        _seconds = seconds;
        _elapsed = 0;
        // Zero or negative seconds apply at once.
        _moving = seconds > 0;
        if (_moving) return;
        Apply(_to);
        if (_live && _stack.Count == 0) _live = false;
    }

    /// <summary>Writes the field, unless it is no longer what this hold placed: then the leases
    /// are cut.</summary>
    private void Apply(T value)
    {
        // The field is read before each write, so a change by anyone else is caught and the leases
        // are cut.
        if (!_receipt.Accepts(_read()))
        {
            Abandon();
            return;
        }
        _write(value);
        // The read-back is recorded so that a setter that clamps or rounds still matches.
        _receipt.Written(_read());
    }
}
