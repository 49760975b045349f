using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// A mod's claim on the game's buttons and axes. While any claim is engaged, the game's static
/// input delegates are wrapped: blocked actions read as released outside the excluded focus
/// states, and presses and axes driven by a claim are answered from the claim instead. The last
/// claim's end restores the game's delegates. Claims and actions are kept in an
/// <see cref="InputLeaseBook"/>; every claim is released when the local player goes down.
/// </summary>
public sealed class InputLease : IDisposable
{
    /// <summary>
    /// One book is shared by every claim from every mod, so blocks, presses and steering from all
    /// claims combine.
    /// </summary>
    private static readonly InputLeaseBook Book = new();

    /// <summary>The game's clean delegates, wrapped; restored on unwrap unless someone wrapped over us.</summary>
    private static InputMapper.DelGetButton? _button, _down, _up, _ownButton, _ownDown, _ownUp;
    private static InputMapper.DelGetAxis? _axis, _ownAxis;
    /// <summary>
    /// True only between Wrap and Unwrap. The static readers and the wrappers check it to decide
    /// whether claims apply at all.
    /// </summary>
    private static bool _wrapped;

    private readonly InputLeaseBook.Entry _entry;

    private InputLease(InputLeaseBook.Entry entry) => _entry = entry;

    /// <summary>Claims input for a mod. Everything held by the claim is reserved until it disposes or the local player goes down.</summary>
    public static InputLease Take(string modId)
    {
        // Subscribes before the first claim exists, so a player going down releases even that
        // claim.
        WatchDown();
        return new InputLease(Book.Take(modId));
    }

    public string Owner => _entry.Owner;
    public bool IsHeld => Book.Holds(_entry);

    /// <summary>Keeps these game actions from the game's readers; this claim may still <see cref="Steer"/> and <see cref="Press"/>.</summary>
    public void Block(params InputAction[] actions)
    {
        Span<int> codes = stackalloc int[actions.Length];
        for (int i = 0; i < actions.Length; i++) codes[i] = (int)actions[i];

        Book.Block(_entry, codes);
        // The first engaged claim makes Apply wrap the game's delegates.
        Apply();
    }

    /// <summary>Holds interaction off while the claim lives; its end restores the value the game last wrote.</summary>
    public void BlockInteractions(params InteractionSwitch[] switches)
    {
        Span<int> codes = stackalloc int[switches.Length];
        for (int i = 0; i < switches.Length; i++) codes[i] = (int)switches[i];

        Book.HoldOff(_entry, codes);
        // Only the interaction switches change here, so the input delegates are left as they are.
        SyncInteractions();
    }

    /// <summary>Steers the player: <paramref name="sideways"/> is strafing and <paramref name="forward"/> is walking.</summary>
    public void Steer(float sideways, float forward)
    {
        Book.Steer(_entry, true, sideways, forward);
        Apply();
    }

    /// <summary>Presses <paramref name="action"/> in this frame.</summary>
    public void Press(InputAction action)
    {
        // The press is stamped with the current frame number, and down and up answers are judged
        // against the frame of each query.
        Book.Press(_entry, (int)action, Time.frameCount);
        Apply();
    }

    /// <summary>
    /// Releases a pressed action. Throws when <paramref name="requireConsumed"/> is set and the
    /// game has not consumed the press.
    /// </summary>
    public void Release(InputAction action, bool requireConsumed = true)
    {
        // A true result means the press was stranded. The claim stays engaged either way, so no
        // Apply is needed.
        if (Book.ReleaseButton(_entry, (int)action, Time.frameCount) && requireConsumed)
            throw new InvalidOperationException("input.press-was-not-consumed-by-game");
    }

    /// <summary>Sets a continuous action's value.</summary>
    public void SetAxis(InputAction action, float value)
    {
        Book.SetAxis(_entry, (int)action, value);
        Apply();
    }

    /// <summary>Zeroes the driven axis and releases every action this lease still presses; throws when a press was not consumed and <paramref name="requireConsumed"/> is set.</summary>
    public void ReleasePressed(bool requireConsumed = true)
    {
        bool stranded = false;
        // A negative AxisAction means the claim drives no axis.
        if (_entry.AxisAction >= 0) Book.SetAxis(_entry, _entry.AxisAction, 0);
        // Only action codes 1 to 127 are scanned.
        for (int i = 1; i < 128; i++)
            if (_entry.Pressed[i])
                stranded |= Book.ReleaseButton(_entry, i, Time.frameCount);

        // Every press is released before anything is thrown, so a throw never leaves this claim
        // pressing.
        if (stranded && requireConsumed) throw new InvalidOperationException("input.press-was-not-consumed-by-game");
    }

    /// <summary>The claim's state for one action.</summary>
    public InputButtonState Button(InputAction action) => _entry.Buttons[(int)action];

    /// <summary>
    /// Registers a guard judged on input queries. <paramref name="invalid"/> returns null while the
    /// claim may go on; the first reason it returns ends this claim and is passed to
    /// <paramref name="ended"/>. Registering again replaces the guard.
    /// </summary>
    public void Guard(Func<string?> invalid, Action<string> ended)
        => Book.Guarded(_entry, invalid ?? throw new ArgumentNullException(nameof(invalid)),
                        ended ?? throw new ArgumentNullException(nameof(ended)));

    /// <summary>Ends the claim, releasing whatever it held; the last claim restores the game's delegates.</summary>
    public void Dispose()
    {
        // Apply runs only when the book reports a release. A claim already ended by a guard or by
        // ReleaseAll skips it.
        if (Book.Release(_entry)) Apply();
    }

    /// <summary>Whether the game's own delegate says this key went down now, read in the FPS focus state.</summary>
    public static bool Down(InputAction action)
    {
        // While wrapped, this reads the captured original, which sees no blocks or claims.
        // Otherwise it reads whatever is installed now.
        InputMapper.DelGetButton? down = _wrapped ? _down : InputMapper.GetButtonDown;
        return down is not null && down.Invoke(action, eFocusState.FPS);
    }

    /// <summary>Whether the game's own delegate has this key held now, read in the FPS focus state.</summary>
    public static bool Held(InputAction action)
    {
        InputMapper.DelGetButton? button = _wrapped ? _button : InputMapper.GetButton;
        return button is not null && button.Invoke(action, eFocusState.FPS);
    }

    /// <summary>The game's own axis value for an action, read in the FPS focus state.</summary>
    public static float Axis(InputAction action)
    {
        InputMapper.DelGetAxis? axis = _wrapped ? _axis : InputMapper.GetAxis;
        return axis is null ? 0 : axis.Invoke(action, eFocusState.FPS);
    }

    /// <summary>Drops every claim and restores the game's delegates.</summary>
    internal static void ReleaseAll()
    {
        Book.ReleaseAll();
        Apply();
    }

    /// <summary>Releases every claim when the local player goes down; subscribes once.</summary>
    private static void WatchDown()
    {
        // Prevents a second subscription, which would run ReleaseAll twice for each down.
        if (_watchingDown) return;

        GameEvents.LocalPlayerDown += ReleaseAll;
        _watchingDown = true;
    }

    /// <summary>A claimed action while wrapped, outside the focus states where blocking does not apply.</summary>
    private static bool Blocks(InputAction action)
        => _wrapped && Book.Blocks((int)action)
           && FocusStateManager.CurrentState is not (eFocusState.StateGame or eFocusState.ItemInspect
              or eFocusState.ItemInspectFromGear);

    /// <summary>
    /// Judges every claim's guard. A claim whose guard returns a reason, or throws, is ended and its
    /// callback told why, with the query that found it.
    /// </summary>
    private static void Admit(string member)
    {
        // With no guards registered, each wrapped query skips the snapshot.
        if (!Book.HasGuard()) return;

        // Iterates over a snapshot because releasing an entry inside the loop changes the book.
        foreach (InputLeaseBook.Entry entry in Book.Snapshot())
        {
            if (entry.Guard is null) continue;

            string? reason;
            try { reason = entry.Guard(); }
            catch (Exception e) { reason = "lifecycle-guard-threw:" + e; }

            if (reason is null) continue;

            // The claim is released before its callback, so the callback already sees it ended.
            // This Apply may unwrap in the middle of a wrapped call.
            if (Book.Release(entry)) Apply();
            // Example: a guard returning "left-level" on a down query passes
            // "left-level;query=GetButtonDown".
            try { entry.Invalidated?.Invoke(reason + ";query=" + member); }
            catch (Exception e)
            {
                Plugin.Logger.ErrorOnce("core-input-lease-guards-end-callback-threw",
                    "An input lease guard's end callback threw: " + e);
            }
        }
    }

    /// <summary>Whether a claim presses this button in this frame; if so, <paramref name="value"/> is the claim's answer for the queried member.</summary>
    private static bool Pressed(InputAction action, string member, out bool value)
    {
        value = false;
        var frame = Time.frameCount;
        // Guards are judged only for actions a claim presses this frame, which keeps ordinary
        // queries cheap.
        if (!_wrapped || !Book.Presses((int)action, frame)) return false;

        Admit(member);
        // Checked again because a guard may have just ended the claim that pressed.
        if (!Book.Presses((int)action, frame)) return false;

        // The queried member picks the answer: down, up, or held for GetButton.
        value = member switch
        {
            nameof(InputMapper.GetButtonDown) => Book.Down((int)action, frame),
            nameof(InputMapper.GetButtonUp) => Book.Up((int)action, frame),
            _ => Book.Held((int)action),
        };
        return true;
    }

    /// <summary>Whether a claim drives this axis; if so, <paramref name="value"/> is its value.</summary>
    private static bool Drives(InputAction action, out float value)
    {
        value = 0;
        if (!_wrapped || !Book.Drives((int)action)) return false;

        Admit(nameof(InputMapper.GetAxis));
        // Checked again because a guard may have ended the driving claim.
        if (!Book.Drives((int)action)) return false;

        value = Book.Axis((int)action);
        return true;
    }

    /// <summary>A blocked movement axis reads the claims' steering instead.</summary>
    private static float Steered(InputAction action) => action switch
    {
        InputAction.MoveVertical => Book.Steered(false),
        InputAction.MoveHorizontal => Book.Steered(true),
        _ => 0,
    };

    // Two-phase wrapping: the game's delegates are read when the first claim engages, then only
    // restored; the last claim's end puts back what was read at that moment.

    private static void Wrap()
    {
        _button = InputMapper.GetButton;
        _down = InputMapper.GetButtonDown;
        _up = InputMapper.GetButtonUp;
        _axis = InputMapper.GetAxis;
        // Throws before anything is installed, and _wrapped stays false.
        if (_button is null || _down is null || _up is null || _axis is null)
            throw new InvalidOperationException(
                "The game's input delegates are not available.");
        // Locals are captured so the wrappers keep forwarding after Unwrap nulls the fields,
        // including a wrapper still running when a guard unwraps.
        InputMapper.DelGetButton button = _button, down = _down, up = _up;
        InputMapper.DelGetAxis axis = _axis;

        _ownButton = DelegateSupport.ConvertDelegate<InputMapper.DelGetButton>(
            new Func<InputAction, eFocusState, bool>((a, f) =>
                Pressed(a, nameof(InputMapper.GetButton), out var pressed) ? pressed
                : !Blocks(a) && button.Invoke(a, f)));
        _ownDown = DelegateSupport.ConvertDelegate<InputMapper.DelGetButton>(
            new Func<InputAction, eFocusState, bool>((a, f) =>
                Pressed(a, nameof(InputMapper.GetButtonDown), out var pressed) ? pressed
                : !Blocks(a) && down.Invoke(a, f)));
        _ownUp = DelegateSupport.ConvertDelegate<InputMapper.DelGetButton>(
            new Func<InputAction, eFocusState, bool>((a, f) =>
                Pressed(a, nameof(InputMapper.GetButtonUp), out var pressed) ? pressed
                : !Blocks(a) && up.Invoke(a, f)));
        _ownAxis = DelegateSupport.ConvertDelegate<InputMapper.DelGetAxis>(
            new Func<InputAction, eFocusState, float>((a, f) =>
                Drives(a, out var driven) ? driven : Blocks(a) ? Steered(a) : axis.Invoke(a, f)));

        // Installed only after all four conversions succeed, so a failed conversion leaves the
        // game's delegates untouched.
        InputMapper.GetButton = _ownButton;
        InputMapper.GetButtonDown = _ownDown;
        InputMapper.GetButtonUp = _ownUp;
        InputMapper.GetAxis = _ownAxis;
        _wrapped = true;
    }

    private static void Unwrap()
    {
        // First, so reads during the restore pass straight through.
        _wrapped = false;
        Restore(InputMapper.GetButton, _ownButton, _button, nameof(InputMapper.GetButton),
            v => InputMapper.GetButton = v);
        Restore(InputMapper.GetButtonDown, _ownDown, _down, nameof(InputMapper.GetButtonDown),
            v => InputMapper.GetButtonDown = v);
        Restore(InputMapper.GetButtonUp, _ownUp, _up, nameof(InputMapper.GetButtonUp),
            v => InputMapper.GetButtonUp = v);
        Restore(InputMapper.GetAxis, _ownAxis, _axis, nameof(InputMapper.GetAxis),
            v => InputMapper.GetAxis = v);
        // Cleared so that the next Wrap reads the delegates fresh.
        _ownUp = _ownDown = _ownButton = _up = _down = _button = null;
        _ownAxis = _axis = null;
    }

    /// <summary>
    /// Puts a delegate back only while ours is installed. Another mod can wrap over ours during a
    /// claim, and its wrapper then holds ours: ours forwards everything once released, so assigning
    /// back would cut that mod's wrapper out of the game with no error.
    /// </summary>
    private static void Restore<T>(T current, T owned, T original, string name, Action<T> set)
        where T : Il2CppSystem.Object
    {
        // Ours still installed: put the original back. Original already back: nothing to do.
        // Anything else is another mod's wrapper and is left in place.
        if (Same(current, owned))
        {
            set(original);
        }
        else if (!Same(current, original))
        {
            Plugin.Logger.ErrorOnce("core-input-delegate-wrapped-over-by-another",
                $"Input delegate {name} was wrapped over by another mod while input was leased; " +
                "left as that mod set it (ForgeCore's wrapper now forwards everything).");
        }
    }

    /// <summary>Same installed delegate: the same managed instance, or the same Il2Cpp object pointer.</summary>
    private static bool Same(Il2CppSystem.Object? left, Il2CppSystem.Object? right)
        => ReferenceEquals(left, right)
           || (left is not null && right is not null && left.Pointer == right.Pointer);

    // The interaction switches held off by claims, and the value the game last wrote to each while held.

    private static readonly bool[] Off = new bool[3];
    /// <summary>
    /// The game's latest write to each held switch, restored when the last hold ends.
    /// </summary>
    private static readonly bool[] Intent = new bool[3];
    private static bool _watchingDown;
    /// <summary>
    /// Marks our own writes so the setter prefix passes them through unchanged.
    /// </summary>
    private static bool _writing;

    /// <summary>
    /// Index 0 is camera ray, 1 is sphere check, and anything else is ladder; InteractionSwitchHook
    /// maps setters the same way.
    /// </summary>
    private static bool Read(int index) => index switch
    {
        0 => PlayerInteraction.CameraRayInteractionEnabled,
        1 => PlayerInteraction.SphereCheckInteractionEnabled,
        _ => PlayerInteraction.LadderInteractionEnabled,
    };

    private static void Write(int index, bool value)
    {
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

    /// <summary>Turns switches held off on and off as claims arrive and end, remembering the game's writes meanwhile.</summary>
    private static void SyncInteractions()
    {
        for (int i = 0; i < 3; i++)
        {
            var held = Book.InteractionOff(i);
            // Acts only when a switch moves between held and free.
            if (held == Off[i]) continue;

            if (held)
            {
                // The setter patch is installed only once a claim first holds a switch off.
                Patches.Ensure("InputLease.Interactions", typeof(InteractionSwitchHook));
                // Read before forcing it off, so the intent is the game's value at that moment.
                Intent[i] = Read(i);
                Off[i] = true;
                Write(i, false);
            }
            else
            {
                Off[i] = false;
                // The _writing flag lets this restore pass the prefix even though Off was just
                // cleared.
                Write(i, Intent[i]);
            }
        }
    }

    /// <summary>The patched property calls this first: while a claim holds the switch off, the write becomes the game's intent to restore instead of an overwrite, and does not reach the game now.</summary>
    internal static bool InteractionWritten(int index, bool value)
    {
        // Our own writes and switches nobody holds pass through unchanged.
        if (_writing || !Off[index]) return value;
        Intent[index] = value;
        return false;
    }

    private static void Apply()
    {
        // Runs on every Apply, so an ended claim's switches come back even when wrapping does not
        // change.
        SyncInteractions();
        // Wraps or unwraps only on a change between no claims engaged and some engaged.
        if (Book.Engaged == _wrapped) return;
        if (Book.Engaged) Wrap();
        else Unwrap();
    }
}
