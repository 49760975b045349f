/*
 * Keeps a set of taps around a weapon ray method and arms only the Harmony patch kinds those taps
 * need. Around registers a tap and returns a handle that removes it, and both paths rebuild the
 * tap array and call Apply. Apply arms new patch kinds before publishing the array and disarms
 * unneeded ones after. Patch code calls RunEnter, then RunExit or RunFaulted: enter runs taps in
 * registration order, exit and fault run in reverse. Each tap pairs its ends through a stack of
 * per-call states, and handler exceptions are caught and logged rather than thrown into the game.
 */
using System;
using System.Collections.Generic;

namespace ForgeCore;

/// <summary>Tap dispatch for the weapon ray patches, and the handoff to each tap's handlers.</summary>
public sealed class RayBracket
{
    private readonly string _module;
    private readonly Type _patches;
    /// <summary>
    /// The patch kinds currently armed, as last returned by Patches.Set.
    /// </summary>
    private PatchKinds _on;
    private long _calls;
    /// <summary>
    /// This array is replaced whole and never changed in place, so a loop that has already read the
    /// field keeps a consistent array while taps are added or removed.
    /// </summary>
    private ITap[] _taps = Array.Empty<ITap>();

    internal RayBracket(string module, Type patches)
    {
        _module = module;
        _patches = patches;
    }

    /// <summary>True while at least one tap listens.</summary>
    internal bool Active => _taps.Length != 0;

    /// <summary>The module the taps hang off.</summary>
    public string Module => _module;

    /// <summary>Windows opened so far.</summary>
    public long Calls => _calls;

    /// <summary>Registers a tap; the result is the Disposable that takes it back off.</summary>
    public IDisposable Around<TState>(RayEnter<TState> enter, RayExit<TState>? exit,
        RayFaulted<TState>? faulted = null) where TState : notnull
    {
        if (enter is null) throw new ArgumentNullException(nameof(enter));
        ITap tap = new Tap<TState>(this, enter, exit, faulted);
        // Copy-on-write puts the new tap last, so it enters last and exits first. For example,
        // taps A,B become A,B,C.
        var taps = _taps;
        var next = new ITap[taps.Length + 1];
        taps.AsSpan().CopyTo(next.AsSpan(0, taps.Length));
        next[taps.Length] = tap;
        Apply(next);
        // Removal filters the array current at dispose time, by reference. Taps added since
        // registration are kept, and only this tap is dropped.
        return new Subscription(() => Apply(Array.FindAll<ITap>(_taps, other => !ReferenceEquals(other, tap))));
    }

    private void Apply(ITap[] taps)
    {
        // One prefix-only tap plus one full tap gives Prefix|Postfix|Finalizer. Removing the full
        // tap leaves Prefix, so the second Set disarms the postfix and finalizer only after the
        // smaller array is published. With no taps left, wanted is None.
        var wanted = PatchKinds.None;
        foreach (var tap in taps) wanted |= tap.Kinds;
        // Arm first, then publish, then drop whatever the new set gave up: a window that runs in the gap either isn't observed at all or is observed in full, never half.
        if ((wanted & ~_on) != PatchKinds.None) _on = Patches.Set(_module, _patches, _on | wanted);
        _taps = taps;
        if ((_on & ~wanted) != PatchKinds.None) _on = Patches.Set(_module, _patches, wanted);
    }

    internal void RunEnter(UnityEngine.Transform transform, ref Weapon.WeaponHitData data, UnityEngine.Vector3 origin)
    {
        // Counted once per call, before any tap runs, so windows where a tap's enter failed are
        // included.
        _calls++;
        foreach (var tap in _taps) tap.Enter(transform, ref data, origin);
    }

    internal void RunExit(UnityEngine.Transform transform, ref Weapon.WeaponHitData data, UnityEngine.Vector3 origin, ref bool result, bool ran)
    {
        var taps = _taps;
        // Reverse order nests the taps: the last one entered is the first one exited.
        for (var i = taps.Length - 1; i >= 0; i--) taps[i].Exit(transform, ref data, origin, ref result, ran);
    }

    internal void RunFaulted()
    {
        var taps = _taps;
        for (var i = taps.Length - 1; i >= 0; i--) taps[i].Faulted();
    }

    /// <summary>
    /// Every handler failure goes through the same log key, whichever end or module it came from.
    /// </summary>
    private void Failed(string end, Exception error) =>
        Plugin.Logger.ErrorOnce("core-game-hooks-handler-failed",
            $"A {_module} handler failed ({end}): {error}");

    private sealed class Tap<TState> : ITap where TState : notnull
    {
        private readonly RayBracket _owner;
        private readonly RayEnter<TState> _enter;
        private readonly RayExit<TState>? _exit;
        private readonly RayFaulted<TState>? _faulted;
        private readonly Stack<TState>? _states;

        internal Tap(RayBracket owner, RayEnter<TState> enter, RayExit<TState>? exit, RayFaulted<TState>? faulted)
        {
            _owner = owner;
            _enter = enter;
            _exit = exit;
            _faulted = faulted;
            // A tap with one end has nothing that takes the pair back apart.
            if (exit is not null || faulted is not null) _states = new Stack<TState>();
            Kinds = _states is null
                ? PatchKinds.Prefix
                : PatchKinds.Prefix | PatchKinds.Postfix | PatchKinds.Finalizer;
        }

        public PatchKinds Kinds { get; }

        public void Enter(UnityEngine.Transform transform, ref Weapon.WeaponHitData data, UnityEngine.Vector3 origin)
        {
            // If enter throws, the default state is still pushed, so the stack stays in step with
            // the exit or fault pop that follows.
            var state = default(TState)!;
            try { state = _enter(transform, ref data, origin); }
            catch (Exception error) { _owner.Failed("enter", error); }
            _states?.Push(state);
        }

        public void Exit(UnityEngine.Transform transform, ref Weapon.WeaponHitData data, UnityEngine.Vector3 origin, ref bool result, bool ran)
        {
            // An empty stack means this tap saw no matching enter, as when it was added between a
            // call's prefix and postfix, so the exit is skipped.
            if (_states is null || !_states.TryPop(out var state)) return;
            try { _exit?.Invoke(state, transform, ref data, origin, ref result, ran); }
            catch (Exception error) { _owner.Failed("exit", error); }
        }

        public void Faulted()
        {
            // Pops the same stack as Exit, so a faulted window consumes its state here instead.
            if (_states is null || !_states.TryPop(out var state)) return;
            try { _faulted?.Invoke(state); }
            catch (Exception error) { _owner.Failed("faulted", error); }
        }
    }

    /// <summary>One tap: kinds say which patches it needs.</summary>
    private interface ITap
    {
        PatchKinds Kinds { get; }
        void Enter(UnityEngine.Transform transform, ref Weapon.WeaponHitData data, UnityEngine.Vector3 origin);
        void Exit(UnityEngine.Transform transform, ref Weapon.WeaponHitData data, UnityEngine.Vector3 origin, ref bool result, bool ran);
        void Faulted();
    }

    public delegate TState RayEnter<TState>(UnityEngine.Transform transform, ref Weapon.WeaponHitData data,
        UnityEngine.Vector3 origin);
    public delegate void RayExit<TState>(TState state, UnityEngine.Transform transform,
        ref Weapon.WeaponHitData data, UnityEngine.Vector3 origin, ref bool result, bool ran);
    public delegate void RayFaulted<TState>(TState state);
}
