/*
 * Keeps a book of input leases, one Entry per Take call, each holding blocked actions, pressed
 * buttons, one analogue axis, steering values, held-off interaction switches and optional guard
 * callbacks. Each mutating call checks that the lease is still in the list, writes into the entry,
 * and in most cases then calls Recompute, which rebuilds the shared aggregate arrays and Engaged
 * from every held entry. Blocks, Drives, InteractionOff and the fast path of Presses read those
 * aggregates. Held, Down, Up, Axis and Steered instead walk the list from the end, so the most
 * recently taken lease wins.
 */
using System;
using System.Collections.Generic;

namespace ForgeCore;

internal sealed class InputLeaseBook
{
    /// <summary>
    /// Size of every per-action array; Block and ReleaseButton accept 0..127, while Check, used by
    /// Press and SetAxis, accepts only 1..127.
    /// </summary>
    internal const int Actions = 128;
    internal const int Interactions = 3;

    private readonly List<Entry> _held = new();
    /// <summary>
    /// Aggregates owned by Recompute: an element is true when any held lease sets it, and they are
    /// stale until the next Recompute.
    /// </summary>
    private readonly bool[] _blocked = new bool[Actions];
    private readonly bool[] _pressed = new bool[Actions];
    private readonly bool[] _axes = new bool[Actions];
    private readonly bool[] _interactionsOff = new bool[Interactions];

    internal int Count => _held.Count;

    /// <summary>
    /// Each call appends a new entry even for an owner that already holds one, so one owner can
    /// hold several leases; list order is the age order used by the newest-wins readers.
    /// </summary>
    internal Entry Take(string owner)
    {
        if (string.IsNullOrWhiteSpace(owner))
        {
            throw new ArgumentException("Name the mod (its plugin GUID).", nameof(owner));
        }

        Entry entry = new(owner);
        _held.Add(entry);
        return entry;
    }

    /// <summary>
    /// Entry does not override equality, so this is a reference lookup and a linear scan over the
    /// held leases.
    /// </summary>
    internal bool Holds(Entry entry) => _held.Contains(entry);

    internal void Block(Entry entry, ReadOnlySpan<int> actions)
    {
        if (!Holds(entry))
        {
            throw new InvalidOperationException("The input lease of " + entry.Owner + " was already released.");
        }

        // The span replaces the lease's whole blocked set rather than adding to it; an empty span
        // unblocks everything this lease blocked.
        Array.Clear(entry.Blocked);
        foreach (int action in actions)
        {
            if (action < 0 || action >= Actions)
            {
                throw new ArgumentOutOfRangeException(nameof(actions), "Input action " + action + " is outside 0.." + (Actions - 1) + ".");
            }

            entry.Blocked[action] = true;
        }

        Recompute();
    }

    internal void HoldOff(Entry entry, ReadOnlySpan<int> switches)
    {
        if (!Holds(entry))
        {
            throw new InvalidOperationException("The input lease of " + entry.Owner + " was already released.");
        }

        // Same replace-not-add rule as Block, for the interaction switches.
        Array.Clear(entry.HeldOff);
        foreach (int index in switches)
        {
            if (index < 0 || index >= Interactions)
            {
                throw new ArgumentOutOfRangeException(nameof(switches), "Interaction switch " + index + " is outside 0.." + (Interactions - 1) + ".");
            }

            entry.HeldOff[index] = true;
        }

        Recompute();
    }

    /// <summary>
    /// No range check: an index outside 0..2 throws from the array access.
    /// </summary>
    internal bool InteractionOff(int index) => _interactionsOff[index];

    internal void Steer(Entry entry, bool steers, float sideways, float forward)
    {
        if (!Holds(entry))
        {
            throw new InvalidOperationException("The input lease of " + entry.Owner + " was already released.");
        }

        entry.Steers = steers;
        // Out-of-range input is clamped rather than rejected, so 1.5 steers as 1 and -3 as -1.
        entry.Sideways = Math.Clamp(sideways, -1f, 1f);
        entry.Forward = Math.Clamp(forward, -1f, 1f);
        Recompute();
    }

    internal void Press(Entry entry, int action, int frame)
    {
        Check(entry, action);
        entry.Pressed[action] = true;
        // Overwrites any earlier state for this action, so pressing again yields a fresh down edge
        // even while the button is still held.
        entry.Buttons[action] = new InputButtonState
        {
            Held = true,
            DownPending = true,
            PressFrame = frame,
            ReleaseFrame = -1,
            DownQueryFrame = -1,
            UpQueryFrame = -1
        };
        Recompute();
    }

    /// <summary>
    /// Returns true only when Down never reported this press, so the caller learns the press went
    /// unseen. Pressed stays set here; Presses drops it a frame later.
    /// </summary>
    internal bool ReleaseButton(Entry entry, int action, int frame)
    {
        if (!Holds(entry))
        {
            throw new InvalidOperationException("The input lease of " + entry.Owner + " was already released.");
        }

        if (action < 0 || action >= Actions || !entry.Pressed[action])
        {
            return false;
        }

        ref InputButtonState state = ref entry.Buttons[action];
        if (!state.Held)
        {
            return false; // releasing twice must not forge a second up edge
        }

        bool neverQueried = state.DownQueryFrame < 0;
        state.Held = false;
        state.ReleaseFrame = frame;
        state.UpPending = true;
        // Clearing the latch lets the next Up call report this release.
        state.UpQueryFrame = -1;
        return neverQueried;
    }

    internal void SetAxis(Entry entry, int action, float value)
    {
        Check(entry, action);
        if (!float.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        // One axis per lease: a second action on the same lease is refused.
        if (entry.AxisAction >= 0 && entry.AxisAction != action)
        {
            throw new InvalidOperationException(
                "input.axis-already-leased:" + entry.AxisAction);
        }

        // Once set, AxisAction never goes back to -1 on this lease; only the value can change.
        entry.AxisAction = action;
        entry.AxisValue = value;
        Recompute();
    }

    /// <summary>
    /// The book only stores the two callbacks; HasGuard reports whether any held lease set one.
    /// </summary>
    internal void Guarded(Entry entry, Func<string> invalid, Action<string> invalidated)
    {
        if (!Holds(entry))
        {
            throw new InvalidOperationException("The input lease of " + entry.Owner + " was already released.");
        }

        entry.Guard = invalid;
        entry.Invalidated = invalidated;
    }

    internal bool HasGuard()
    {
        foreach (Entry entry in _held)
        {
            if (entry.Guard is not null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A copy, so a caller can iterate it while releasing leases from the book.
    /// </summary>
    internal List<Entry> Snapshot() => new(_held);

    private void Check(Entry entry, int action)
    {
        if (!Holds(entry))
        {
            throw new InvalidOperationException("The input lease of " + entry.Owner + " was already released.");
        }

        if (action <= 0 || action >= Actions)
        {
            // Action 0 is None: grabbing it would hand them "an input nothing
            // reads" and then look like a mod bug.
            throw new ArgumentOutOfRangeException(nameof(action), "Input action " + action + " is outside 1.." + (Actions - 1) + ".");
        }
    }

    // A released press is kept for one more frame so a late reader still sees
    // it; after that it is dropped and the aggregate recomputed.
    internal bool Presses(int action, int frame)
    {
        // The aggregate lets an action no lease pressed return without walking the list.
        if (action < 0 || action >= Actions || !_pressed[action])
        {
            return false;
        }

        bool changed = false;
        foreach (Entry entry in _held)
        {
            // Worked case: a release at frame 10 sets ReleaseFrame to 10, so queries at frames 10
            // and 11 keep the press and the query at frame 12 drops it.
            if (!entry.Pressed[action] || entry.Buttons[action].Held ||
                frame <= entry.Buttons[action].ReleaseFrame + 1) // a one-frame tap often asks one frame late
            {
                continue;
            }

            entry.Pressed[action] = false;
            changed = true;
        }

        if (changed)
        {
            Recompute();
        }

        // Can still be true after a drop when another lease presses the same action.
        return _pressed[action];
    }

    internal bool Drives(int action) => action >= 0 && action < Actions && _axes[action];

    // The newest lease's press wins, and a window reports exactly one edge
    // per frame however many read it: the game can poll an input more than
    // once a frame, and a second down edge is a phantom press.
    internal bool Held(int action) => Newest(action)?.Buttons[action].Held ?? false;

    /// <summary>
    /// Latches the first query frame: after Press, Down(a, 5) is true, a second Down(a, 5) is true
    /// again, and Down(a, 6) is false. It stays false until a new Press resets DownQueryFrame to
    /// -1.
    /// </summary>
    internal bool Down(int action, int frame)
    {
        Entry? entry = Newest(action);
        if (entry is null)
        {
            return false;
        }

        ref InputButtonState state = ref entry.Buttons[action];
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

    /// <summary>
    /// Mirrors Down with UpPending and UpQueryFrame, which ReleaseButton arms.
    /// </summary>
    internal bool Up(int action, int frame)
    {
        Entry? entry = Newest(action);
        if (entry is null)
        {
            return false;
        }

        ref InputButtonState state = ref entry.Buttons[action];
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

    /// <summary>
    /// Returns the value of the newest lease that claimed this axis, or 0 when none did.
    /// </summary>
    internal float Axis(int action)
    {
        for (int i = _held.Count - 1; i >= 0; i--)
        {
            if (_held[i].AxisAction == action)
            {
                return _held[i].AxisValue;
            }
        }

        return 0f;
    }

    /// <summary>
    /// No range check: with any lease held, an action outside 0..127 throws from the array access,
    /// which also applies to Held, Down and Up.
    /// </summary>
    private Entry? Newest(int action)
    {
        for (int i = _held.Count - 1; i >= 0; i--)
        {
            if (_held[i].Pressed[action])
            {
                return _held[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Returns false without recomputing when the entry was already released or never came from
    /// this book.
    /// </summary>
    internal bool Release(Entry entry)
    {
        if (!_held.Remove(entry))
        {
            return false;
        }

        Recompute();
        return true;
    }

    // Every lease, in one move.
    internal int ReleaseAll()
    {
        // Counted before Clear, so the caller learns how many leases went away.
        int released = _held.Count;
        _held.Clear();
        Recompute();
        return released;
    }

    internal bool Blocks(int action) => action >= 0 && action < Actions && _blocked[action];

    // Two mods steering at once is the kind of conflict this library exists to
    // retire rather than reproduce: the newest lease wins whole.
    internal float Steered(bool sideways)
    {
        for (int i = _held.Count - 1; i >= 0; i--)
        {
            Entry entry = _held[i];
            if (entry.Steers)
            {
                return sideways ? entry.Sideways : entry.Forward;
            }
        }

        return 0f;
    }

    /// <summary>
    /// Costs two passes of 128 per held lease. Held-off interactions never set Engaged; steering, a
    /// claimed axis, a press or a block each do.
    /// </summary>
    private void Recompute()
    {
        Array.Clear(_blocked);
        Array.Clear(_pressed);
        Array.Clear(_axes);
        Array.Clear(_interactionsOff);
        bool engaged = false;
        foreach (Entry entry in _held)
        {
            for (int i = 0; i < Interactions; i++)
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
                engaged = true; // an analogue aggregate engages like any other
            }

            for (int action = 0; action < Actions; action++)
            {
                if (entry.Pressed[action])
                {
                    _pressed[action] = true;
                    engaged = true; // an aggregate that differs from the hardware engages like one
                }
            }

            for (int action = 0; action < Actions; action++)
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

    internal bool Engaged { get; private set; }

    /// <summary>
    /// Per-lease state. The arrays are readonly references, but their contents are rewritten by the
    /// book's methods.
    /// </summary>
    internal sealed class Entry
    {
        internal readonly string Owner;
        internal readonly bool[] Blocked = new bool[Actions];
        internal readonly InputButtonState[] Buttons = new InputButtonState[Actions];
        internal readonly bool[] Pressed = new bool[Actions];
        internal readonly bool[] HeldOff = new bool[Interactions];
        internal bool Steers;
        internal float Sideways;
        internal float Forward;
        /// <summary>
        /// -1 means no axis claimed; SetAxis refuses to move a lease to a second action.
        /// </summary>
        internal int AxisAction = -1;
        internal float AxisValue;
        internal Func<string>? Guard; // reasons the driver is already lost
        internal Action<string>? Invalidated;

        internal Entry(string owner) => Owner = owner;
    }
}
