namespace ForgeCore;

/// <summary>
/// The claims several mods hold on the controls at once.
/// </summary>
internal sealed class InputLeaseBook
{
    /// <summary>The player-input actions a lease can blank.</summary>
    internal const int Actions = 128;

    /// <summary>The interactions an owner can switch off.</summary>
    internal const int Interactions = 3;

    /// <summary>
    /// Leases are kept in the order taken. The newest answers for steering, axes and button state,
    /// while blocks, presses and switches are unions.
    /// </summary>
    private readonly List<Entry> _held = [];
    private readonly bool[] _blocked = new bool[Actions];
    private readonly bool[] _pressed = new bool[Actions];
    private readonly bool[] _axes = new bool[Actions];
    private readonly bool[] _interactionsOff = new bool[Interactions];

    /// <summary>How many leases are held.</summary>
    internal int Count => _held.Count;

    /// <summary>
    /// Whether any held lease steers, drives an axis, presses or blocks an action.
    /// </summary>
    internal bool Engaged { get; private set; }

    internal Entry Take(string owner)
    {
        if (string.IsNullOrWhiteSpace(owner))
        {
            throw new ArgumentException("Name the mod (its plugin GUID).", nameof(owner));
        }
        // Each Take is a new lease, even for an owner that already holds one.
        var entry = new Entry(owner);
        _held.Add(entry);
        return entry;
    }

    /// <summary>Whether an entry is still one this book holds, so a releasing owner cannot retire the buttons another mod has pressed since.</summary>
    internal bool Holds(Entry entry) => _held.Contains(entry);

    /// <summary>
    /// Register the actions an owner blocks, failing on any outside 0..<see cref="Actions"/>-1.
    /// </summary>
    internal void Block(Entry entry, ReadOnlySpan<int> actions)
    {
        if (!Holds(entry))
        {
            throw new InvalidOperationException("The input lease of " + entry.Owner + " was already released.");
        }
        // Whole replacement, not an accumulating write: a second call must not inherit the first one's blocks
        System.Array.Clear(entry.Blocked);
        foreach (var action in actions)
        {
            // The cast to uint also rejects negatives. Unlike Press and SetAxis, action 0 is
            // accepted here.
            if ((uint)action >= Actions)
            {
                throw new ArgumentOutOfRangeException(nameof(actions),
                    "Input action " + action + " is outside 0.." + (Actions - 1) + ".");
            }
            entry.Blocked[action] = true;
        }
        Recompute();
    }

    /// <summary>
    /// The interaction switches an owner keeps off, under the same rule as <see cref="Block"/>: whole replacement,
    /// and a bad ordinal faults.
    /// </summary>
    internal void HoldOff(Entry entry, ReadOnlySpan<int> switches)
    {
        if (!Holds(entry))
        {
            throw new InvalidOperationException("The input lease of " + entry.Owner + " was already released.");
        }
        System.Array.Clear(entry.HeldOff);
        foreach (var which in switches)
        {
            if ((uint)which >= Interactions)
            {
                throw new ArgumentOutOfRangeException(nameof(switches),
                    "Interaction switch " + which + " is outside 0.." + (Interactions - 1) + ".");
            }
            entry.HeldOff[which] = true;
        }
        Recompute();
    }

    /// <summary>Whether an interaction switch is held off.</summary>
    internal bool InteractionOff(int index) => _interactionsOff[index];

    /// <summary>
    /// Set whether an owner steers, with its sideways and forward values clamped to -1..1.
    /// </summary>
    internal void Steer(Entry entry, bool steers, float sideways, float forward)
    {
        if (!Holds(entry))
        {
            throw new InvalidOperationException("The input lease of " + entry.Owner + " was already released.");
        }
        entry.Steers = steers;
        entry.Sideways = Math.Clamp(sideways, -1f, 1f);
        entry.Forward = Math.Clamp(forward, -1f, 1f);
        Recompute();
    }

    internal void Press(Entry entry, int action, int frame)
    {
        Check(entry, action);
        entry.Pressed[action] = true;
        // A fresh press resets all state. DownPending lets the next Down report, and -1 marks
        // query frames not yet seen.
        entry.Buttons[action] = new() { Held = true, DownPending = true, PressFrame = frame, ReleaseFrame = -1, DownQueryFrame = -1, UpQueryFrame = -1 };
        Recompute();
    }

    internal bool ReleaseButton(Entry entry, int action, int frame)
    {
        if (!Holds(entry))
        {
            throw new InvalidOperationException("The input lease of " + entry.Owner + " was already released.");
        }
        // An unpressed or out-of-range action returns false instead of throwing.
        if ((uint)action >= Actions || !entry.Pressed[action])
        {
            return false;
        }
        ref var state = ref entry.Buttons[action];
        // A second release is ignored, so it never arms a second Up.
        if (!state.Held)
        {
            return false;
        }
        // True when the press was released before any Down query saw it.
        var flicked = state.DownQueryFrame < 0;
        state.Held = false;
        state.ReleaseFrame = frame;
        // Pressed stays set so Down and Up can still report; Presses retires it later.
        state.UpPending = true;
        state.UpQueryFrame = -1;
        return flicked;
    }

    /// <summary>
    /// Pin one axis action of an owner to a finite value; an owner drives at most one axis action.
    /// </summary>
    internal void SetAxis(Entry entry, int action, float value)
    {
        Check(entry, action);
        if (!float.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }
        if (entry.AxisAction >= 0 && entry.AxisAction != action)
        {
            throw new InvalidOperationException("input.axis-already-leased:" + entry.AxisAction);
        }
        entry.AxisAction = action;
        entry.AxisValue = value;
        Recompute();
    }

    /// <summary>
    /// Give an owner a guard, and the callback that is told what the guard reports.
    /// </summary>
    internal void Guarded(Entry entry, Func<string?> invalid, Action<string> invalidated)
    {
        if (!Holds(entry))
        {
            throw new InvalidOperationException("The input lease of " + entry.Owner + " was already released.");
        }
        entry.Guard = invalid;
        entry.Invalidated = invalidated;
    }

    /// <summary>Whether any held lease brought a guard.</summary>
    internal bool HasGuard()
    {
        foreach (var entry in _held)
        {
            if (entry.Guard != null)
            {
                return true;
            }
        }
        return false;
    }

    internal Entry At(int index) => _held[index];

    private void Check(Entry entry, int action)
    {
        if (!Holds(entry))
        {
            throw new InvalidOperationException("The input lease of " + entry.Owner + " was already released.");
        }
        if (action <= 0 || action >= Actions)
        {
            throw new ArgumentOutOfRangeException(nameof(action), "Input action " + action + " is outside 1.." + (Actions - 1) + ".");
        }
    }

    internal bool Presses(int action, int frame)
    {
        // Also bounds the index that the loop below uses.
        if (!MayPress(action))
        {
            return false;
        }
        var changed = false;
        foreach (var entry in _held)
        {
            // Retired from the second frame after release: released at frame 10, it still counts
            // at 10 and 11 and is cleared at 12.
            if (entry.Pressed[action] && !entry.Buttons[action].Held && frame > entry.Buttons[action].ReleaseFrame + 1)
            {
                entry.Pressed[action] = false;
                changed = true;
            }
        }
        if (changed)
        {
            Recompute();
        }
        return _pressed[action];
    }

    internal bool MayPress(int action) => (uint)action < Actions && _pressed[action];
    internal bool Drives(int action) => (uint)action < Actions && _axes[action];

    /// <summary>
    /// Held, Down and Up need action in 0..127, since Newest indexes without a bounds check.
    /// </summary>
    internal bool Held(int action) => Newest(action)?.Buttons[action].Held ?? false;

    internal bool Down(int action, int frame)
    {
        var owner = Newest(action);
        if (owner == null)
        {
            return false;
        }
        ref var state = ref owner.Buttons[action];
        // Once seen, Down is true for every query on that frame and false afterwards: true, true
        // at frame 7, then false at 8.
        if (state.DownQueryFrame >= 0)
        {
            return frame == state.DownQueryFrame;
        }
        if (!state.DownPending)
        {
            return false;
        }
        state.DownPending = false;
        state.DownQueryFrame = frame;
        return true;
    }

    internal bool Up(int action, int frame)
    {
        var owner = Newest(action);
        if (owner == null)
        {
            return false;
        }
        ref var state = ref owner.Buttons[action];
        // Same one-frame rule as Down, for the release.
        if (state.UpQueryFrame >= 0)
        {
            return frame == state.UpQueryFrame;
        }
        if (!state.UpPending)
        {
            return false;
        }
        state.UpPending = false;
        state.UpQueryFrame = frame;
        return true;
    }

    internal float Axis(int action)
    {
        // Searched newest first, so the latest lease on an action wins.
        for (var i = _held.Count; i-- > 0;)
        {
            if (_held[i].AxisAction == action)
            {
                return _held[i].AxisValue;
            }
        }
        return 0f;
    }

    private Entry? Newest(int action)
    {
        for (var i = _held.Count; i-- > 0;)
        {
            if (_held[i].Pressed[action])
            {
                return _held[i];
            }
        }
        return null;
    }

    /// <summary>Stop one holder's say. Returns whether the holder was holding.</summary>
    internal bool Release(Entry entry)
    {
        if (!_held.Remove(entry))
        {
            return false;
        }
        Recompute();
        return true;
    }

    /// <summary>Stop every holder's say. Returns how many there were.</summary>
    internal int ReleaseAll()
    {
        var count = _held.Count;
        _held.Clear();
        Recompute();
        return count;
    }

    /// <summary>
    /// Whether any held lease blocks <paramref name="action"/>.
    /// </summary>
    internal bool Blocks(int action) => (uint)action < Actions && _blocked[action];

    /// <summary>
    /// The value a steering lease steers with. The newest steering lease answers, and zero when none does.
    /// </summary>
    internal float Steered(bool sideways)
    {
        for (var i = _held.Count; i-- > 0;)
        {
            if (_held[i].Steers)
            {
                return sideways ? _held[i].Sideways : _held[i].Forward;
            }
        }
        return 0f;
    }

    /// <summary>
    /// All aggregates are rebuilt from every lease on each change. Switches held off do not count
    /// toward Engaged.
    /// </summary>
    private void Recompute()
    {
        System.Array.Clear(_blocked);
        System.Array.Clear(_pressed);
        System.Array.Clear(_axes);
        System.Array.Clear(_interactionsOff);
        var engaged = false;
        foreach (var entry in _held)
        {
            for (var i = 0; i < Interactions; i++)
            {
                if (entry.HeldOff[i])
                {
                    _interactionsOff[i] = true;
                }
            }
            engaged |= entry.Steers;
            if (entry.AxisAction >= 0)
            {
                _axes[entry.AxisAction] = true;
                engaged = true;
            }
            for (var action = 0; action < Actions; action++)
            {
                if (entry.Pressed[action])
                {
                    _pressed[action] = true;
                    engaged = true;
                }
            }
            for (var action = 0; action < Actions; action++)
            {
                if (entry.Blocked[action])
                {
                    _blocked[action] = true;
                    engaged = true;
                }
            }
        }
        Engaged = engaged;
    }

    internal sealed class Entry(string owner)
    {
        internal readonly string Owner = owner;

        /// <summary>
        /// A check that returns a reason when the lease no longer holds, or null for an owner with no such check.
        /// </summary>
        internal Func<string?>? Guard;

        /// <summary>Told the reason <see cref="Guard"/> reports.</summary>
        internal Action<string>? Invalidated;
        internal readonly bool[] Blocked = new bool[Actions];
        /// <summary>
        /// Structs changed in place through ref, so edits stay in the array.
        /// </summary>
        internal readonly InputButtonState[] Buttons = new InputButtonState[Actions];
        internal readonly bool[] Pressed = new bool[Actions];

        /// <summary>The interactions this owner keeps off.</summary>
        internal readonly bool[] HeldOff = new bool[Interactions];
        /// <summary>
        /// -1 means no axis. Once set, only Release frees the lease to drive another action.
        /// </summary>
        internal int AxisAction = -1;

        /// <summary>Whether this lease steers, with <see cref="Sideways"/> and <see cref="Forward"/> as its values.</summary>
        internal bool Steers;

        internal float Sideways;
        internal float Forward;

        /// <summary>The value this lease gives <see cref="AxisAction"/>.</summary>
        internal float AxisValue;
    }
}
