using System;
using Il2CppInterop.Runtime;

namespace ForgeCore;

/// <summary>One mod's exclusive input ownership.</summary>
public sealed class InputLease : IDisposable
{
    /// <summary>
    /// Originals captured by Wrap and the replacements installed in their place. All are null while
    /// unwrapped.
    /// </summary>
    private static InputMapper.DelGetButton _button;
    private static InputMapper.DelGetButton _down;
    private static InputMapper.DelGetButton _up;
    private static InputMapper.DelGetButton _ownButton;
    private static InputMapper.DelGetButton _ownDown;
    private static InputMapper.DelGetButton _ownUp;
    private static InputMapper.DelGetAxis _axis;
    private static InputMapper.DelGetAxis _ownAxis;
    private static bool _wrapped;
    private static readonly InputLeaseBook Book = new();
    /// <summary>
    /// Indexed like Read: 0 camera ray, 1 sphere check, 2 ladder. Off is the state last applied;
    /// Intent is the value the game last wanted.
    /// </summary>
    private static readonly bool[] Off = new bool[InputLeaseBook.Interactions];
    private static readonly bool[] Intent = new bool[InputLeaseBook.Interactions];
    private readonly InputLeaseBook.Entry _entry;

    private InputLease(InputLeaseBook.Entry entry) { _entry = entry; }

    private enum Query
    {
        GetButton,
        GetButtonDown,
        GetButtonUp,
        GetAxis,
    }

    public static InputLease Take(string modId)
    {
        // The down handler is hooked before the first lease exists, so a downed local player
        // always ends every lease.
        WatchDown();
        return new InputLease(Book.Take(modId));
    }

    /// <summary>
    /// Whether a lease blocks the action right now. In the elevator, at a terminal and while
    /// hacking, nothing is blocked.
    /// </summary>
    private static bool Blocks(InputAction action)
    {
        if (!_wrapped || !Book.Blocks((int)action)) return false;
        switch (Frame.Focus)
        {
            case eFocusState.InElevator: case eFocusState.ComputerTerminal:
            case eFocusState.Hacking:
                return false;
        }
        return true;
    }

    /// <summary>
    /// Runs every lease's guard on the queries that reach the lease book. A lease whose guard
    /// gives a reason is released, and its <see cref="InputLeaseBook.Entry.Invalidated"/>
    /// callback receives that reason with the query appended.
    /// </summary>
    private static void Admit(Query query)
    {
        if (!Book.HasGuard()) return;
        // The loop goes backwards and re-checks the count because releases and end callbacks can
        // shrink the book during the loop.
        for (var i = Book.Count - 1; i >= 0; i--)
        {
            if (i >= Book.Count) continue;
            var entry = Book.At(i);
            if (entry.Guard == null) continue;
            string reason;
            try { reason = entry.Guard(); }
            catch (Exception e) { reason = "lifecycle-guard-threw:" + e; }
            if (reason == null) continue;
            // The lease is released before its callback runs, so the callback sees it ended. Apply
            // may unwrap the input here.
            if (Book.Release(entry)) Apply();
            // For example, the reason "gone" reaches the callback as "gone;query=GetButtonDown".
            try { entry.Invalidated?.Invoke(reason + ";query=" + query); }
            catch (Exception e)
            {
                Plugin.Logger.ErrorOnce("core-input-lease-guards-end-callback-threw",
                    "An input lease guard's end callback threw: " + e);
            }
        }
    }

    private static bool Pressed(InputAction action, Query query, out bool value)
    {
        value = false;
        if (!_wrapped || !Book.MayPress((int)action)) return false;
        var frame = UnityEngine.Time.frameCount;
        // A cheap check first, so guards run only when a press applies. The check after Admit
        // covers a guard that just released the pressing lease.
        if (!Book.Presses((int)action, frame)) return false;
        Admit(query);
        if (!Book.Presses((int)action, frame)) return false;
        value = query switch
        {
            Query.GetButton => Book.Held((int)action),
            Query.GetButtonDown => Book.Down((int)action, frame),
            _ => Book.Up((int)action, frame),
        };
        return true;
    }

    private static bool Drives(InputAction action, out float value)
    {
        value = 0f;
        if (!_wrapped || !Book.Drives((int)action)) return false;
        Admit(Query.GetAxis);
        // A guard may have just released the driving lease.
        if (!Book.Drives((int)action)) return false;
        value = Book.Axis((int)action);
        return true;
    }

    /// <summary>
    /// A blocked movement axis answers with the lease book's steering instead of the game's.
    /// </summary>
    private static float Steered(InputAction action)
    {
        return action switch
        {
            InputAction.MoveVertical => Book.Steered(sideways: false),
            InputAction.MoveHorizontal => Book.Steered(sideways: true),
            _ => 0f,
        };
    }

    /// <summary>
    /// Reads through the leases while they are wrapped in, otherwise straight from the game.
    /// </summary>
    public static bool Down(InputAction action)
    {
        // Focus is always passed as FPS. While wrapped, this is the delegate Wrap captured; a
        // missing delegate reads as not pressed.
        var query = _wrapped ? _down : InputMapper.GetButtonDown;
        return query != null && query.Invoke(action, eFocusState.FPS);
    }

    public static bool Held(InputAction action)
    {
        var query = _wrapped ? _button : InputMapper.GetButton;
        return query != null && query.Invoke(action, eFocusState.FPS);
    }

    public static float Axis(InputAction action)
    {
        var query = _wrapped ? _axis : InputMapper.GetAxis;
        return query != null ? query.Invoke(action, eFocusState.FPS) : 0f;
    }

    public string Owner => _entry.Owner;
    public bool IsHeld => Book.Holds(_entry);

    public void Block(params InputAction[] actions)
    {
        Span<int> raw = stackalloc int[actions.Length];
        for (var i = 0; i < actions.Length; i++) raw[i] = (int)actions[i];
        Book.Block(_entry, raw);
        Apply();
    }

    /// <summary>
    /// Switch the engine's interaction probes off for as long as this lease holds.
    /// </summary>
    public void BlockInteractions(params InteractionSwitch[] switches)
    {
        Span<int> raw = stackalloc int[switches.Length];
        for (var i = 0; i < switches.Length; i++) raw[i] = (int)switches[i];
        Book.HoldOff(_entry, raw);
        // This changes only the interaction switches. The input delegates are not wrapped for it.
        SyncInteractions();
    }

    public void Steer(float sideways, float forward)
    {
        Book.Steer(_entry, true, sideways, forward);
        Apply();
    }

    /// <summary>Press one button this frame only.</summary>
    public void Press(InputAction action)
    {
        Book.Press(_entry, (int)action, UnityEngine.Time.frameCount);
        Apply();
    }

    /// <summary>Let go of a pressed button. Throws when the book reports the press as not yet
    /// consumed, unless <paramref name="requireConsumed"/> is off.</summary>
    public void Release(InputAction action, bool requireConsumed = true)
    {
        var unconsumed = Book.ReleaseButton(_entry, (int)action, UnityEngine.Time.frameCount);
        // The throw comes after the release, so the button is let go either way.
        if (unconsumed && requireConsumed) throw new InvalidOperationException("input.press-was-not-consumed-by-game");
    }

    public void SetAxis(InputAction action, float value)
    {
        Book.SetAxis(_entry, (int)action, value);
        Apply();
    }

    /// <summary>
    /// Zero this lease's axis and let go of every button it still presses. Throws like
    /// <see cref="Release"/> when a press went unconsumed, after everything has been let go.
    /// </summary>
    public void ReleasePressed(bool requireConsumed = true)
    {
        var leaked = false;
        // An AxisAction below 0 means this lease drives no axis.
        if (_entry.AxisAction >= 0) Book.SetAxis(_entry, _entry.AxisAction, 0f);
        // Actions 1 to 127 are covered. Every press is let go before any throw because the results
        // are or-ed together.
        for (var action = 1; action < InputLeaseBook.Actions; action++)
            if (_entry.Pressed[action])
                leaked |= Book.ReleaseButton(_entry, action, UnityEngine.Time.frameCount);
        if (leaked && requireConsumed) throw new InvalidOperationException("input.press-was-not-consumed-by-game");
    }

    /// <summary>This lease's own state for the button, without consuming anything.</summary>
    public InputButtonState Button(InputAction action) => _entry.Buttons[(int)action];

    /// <summary>
    /// Register a lifecycle predicate. When it returns a reason, the lease ends and the callback
    /// receives that reason.
    /// </summary>
    public void Guard(Func<string> invalid, Action<string> ended)
        => Book.Guarded(_entry,
            invalid ?? throw new ArgumentNullException(nameof(invalid)),
            ended ?? throw new ArgumentNullException(nameof(ended)));

    /// <summary>End this owner's control and restore original input reads.</summary>
    public void Dispose()
    {
        // Apply runs only when the book reports a change.
        if (Book.Release(_entry)) Apply();
    }

    /// <summary>Local player went down: every lease ends.</summary>
    internal static void ReleaseAll()
    {
        Book.ReleaseAll();
        Apply();
    }

    private static bool _watchingDown;
    private static bool _writing;

    private static void WatchDown()
    {
        if (_watchingDown) return;
        // Subscribed once and never removed.
        GameEvents.LocalPlayerDown += () => ReleaseAll();
        _watchingDown = true;
    }

    /// <summary>The game's current value of one interaction switch.</summary>
    private static bool Read(int index) => index switch
    {
        0 => PlayerInteraction.CameraRayInteractionEnabled,
        1 => PlayerInteraction.SphereCheckInteractionEnabled,
        _ => PlayerInteraction.LadderInteractionEnabled,
    };

    private static void Write(int index, bool value)
    {
        // While set, InteractionWritten lets this write through the setter hook.
        _writing = true;
        try
        {
            switch (index)
            {
                case 0: PlayerInteraction.CameraRayInteractionEnabled = value; break;
                case 1: PlayerInteraction.SphereCheckInteractionEnabled = value; break;
                default: PlayerInteraction.LadderInteractionEnabled = value; break;
            }
        }
        finally { _writing = false; }
    }

    /// <summary>Flip any switch whose hold state moved, here and nowhere else.</summary>
    private static void SyncInteractions()
    {
        for (var i = 0; i < Off.Length; i++)
        {
            var hold = Book.InteractionOff(i);
            // Only switches whose state changed are written.
            if (hold == Off[i]) continue;
            if (hold)
            {
                // Make sure the setter hook is in place, remember what the game wanted, then
                // switch off.
                Patches.Ensure("InputLease.Interactions", typeof(InteractionSwitchHook));
                Intent[i] = Read(i);
                Off[i] = true;
                Write(i, false);
            }
            else
            {
                Off[i] = false;
                // The game's latest wish is restored, including writes it made while the switch
                // was held off.
                Write(i, Intent[i]);
            }
        }
    }

    /// <summary>Setter hook: while a switch is held off, a write from the game is kept as intent
    /// and the switch stays off; our own writes pass through.</summary>
    internal static bool InteractionWritten(int index, bool value)
    {
        // The returned value is what actually gets written.
        if (_writing || !Off[index]) return value;
        Intent[index] = value;
        return false;
    }

    /// <summary>
    /// Wrap the three boolean reads and the axis read while at least one lease holds; restore them
    /// the moment all are released.
    /// </summary>
    private static void Apply()
    {
        // Runs before the wrap check, so interaction switches follow the book even when the wrap
        // state stays the same.
        SyncInteractions();
        // Delegates are swapped only on a transition between no leases and some.
        if (Book.Engaged == _wrapped) return;
        if (Book.Engaged) Wrap();
        else Unwrap();
    }

    /// <summary>
    /// Capture the game's own delegates and install replacements that consult the shared lease
    /// table. If any of the four expected delegates is absent, throw rather than install
    /// replacements that would call back into null originals.
    /// </summary>
    private static void Wrap()
    {
        _button = InputMapper.GetButton;
        _down = InputMapper.GetButtonDown;
        _up = InputMapper.GetButtonUp;
        _axis = InputMapper.GetAxis;
        // The throw happens before anything is installed, so _wrapped stays false.
        if (_button == null || _down == null || _up == null || _axis == null)
            throw new InvalidOperationException("The game's input delegates are not available.");
        // Locals keep the originals reachable from the wrappers after Unwrap clears the fields.
        var button = _button;
        var down = _down;
        var up = _up;
        var axis = _axis;
        // ConvertDelegate takes a plain Delegate, so each lambda's type is given explicitly.
        _ownButton = DelegateSupport.ConvertDelegate<InputMapper.DelGetButton>(
            (Func<InputAction, eFocusState, bool>)((action, focus) =>
                Pressed(action, Query.GetButton, out var held) ? held
                : !Blocks(action) && button.Invoke(action, focus)));
        _ownDown = DelegateSupport.ConvertDelegate<InputMapper.DelGetButton>(
            (Func<InputAction, eFocusState, bool>)((action, focus) =>
                Pressed(action, Query.GetButtonDown, out var fresh) ? fresh
                : !Blocks(action) && down.Invoke(action, focus)));
        _ownUp = DelegateSupport.ConvertDelegate<InputMapper.DelGetButton>(
            (Func<InputAction, eFocusState, bool>)((action, focus) =>
                Pressed(action, Query.GetButtonUp, out var released) ? released
                : !Blocks(action) && up.Invoke(action, focus)));
        _ownAxis = DelegateSupport.ConvertDelegate<InputMapper.DelGetAxis>(
            (Func<InputAction, eFocusState, float>)((action, focus) =>
                Drives(action, out var value) ? value
                : Blocks(action) ? Steered(action) : axis.Invoke(action, focus)));
        InputMapper.GetButton = _ownButton;
        InputMapper.GetButtonDown = _ownDown;
        InputMapper.GetButtonUp = _ownUp;
        InputMapper.GetAxis = _ownAxis;
        _wrapped = true;
    }

    private static void Unwrap()
    {
        // Cleared first, so any wrapper left installed gets false from Pressed, Drives and Blocks
        // and forwards to the original.
        _wrapped = false;
        Restore(InputMapper.GetButton, _ownButton, _button, "GetButton", v => InputMapper.GetButton = v);
        Restore(InputMapper.GetButtonDown, _ownDown, _down, "GetButtonDown", v => InputMapper.GetButtonDown = v);
        Restore(InputMapper.GetButtonUp, _ownUp, _up, "GetButtonUp", v => InputMapper.GetButtonUp = v);
        Restore(InputMapper.GetAxis, _ownAxis, _axis, "GetAxis", v => InputMapper.GetAxis = v);
        _ownUp = _ownDown = _ownButton = null;
        _up = _down = _button = null;
        _ownAxis = _axis = null;
    }

    /// <summary>
    /// Put the original back while our wrapper is still installed; if another mod wrapped over
    /// it, leave theirs in place and log once.
    /// </summary>
    private static void Restore<T>(T current, T owned, T original, string name,
        Action<T> set) where T : Il2CppSystem.Object
    {
        // The original goes back only over our own wrapper. If the original is already back,
        // nothing is done.
        if (NativeObjects.Same(current, owned)) set(original);
        else if (!NativeObjects.Same(current, original))
            Plugin.Logger.ErrorOnce("core-input-delegate-wrapped-over-by-another",
                "Input delegate " + name + " was wrapped over by another mod while input was leased; " +
                "left as that mod set it (ForgeCore's wrapper now forwards everything).");
    }
}
