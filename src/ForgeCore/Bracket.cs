namespace ForgeCore;

/// <summary>One wrapped game call: skips decide whether it runs, before-steps run ahead of it, and after- or faulted-steps run once it has left, newest first.
///
/// <para>The method is patched only for what the live subscriptions need, and unpatched again when they go. A handler that throws is logged once and left out; the
/// handlers around it still run. The state handed between a handler's before-step and its after-step is kept per call, so nested calls each get their own back.</para></summary>
public sealed class Bracket<TCall>
{
    private readonly string _module;
    private readonly System.Type _patches;
    private PatchKinds _on;
    private long _calls;
    /// <summary>
    /// Every change builds a new array and swaps the field, so a dispatch that copied the reference
    /// keeps iterating its own snapshot.
    /// </summary>
    private ITap[] _taps = System.Array.Empty<ITap>(); // immutable, so a running dispatch is never seen half-changed
    private System.Func<TCall, bool>[] _skips = System.Array.Empty<System.Func<TCall, bool>>();

    /// <summary>Framework use only — each framework hands its brackets out as it chooses.</summary>
    internal Bracket(string module, System.Type patches)
    {
        _module = module;
        _patches = patches;
    }

    /// <summary>The framework the game call belongs to, as shown in patch listings (<see cref="Patches"/>).</summary>
    public string Module => _module;

    /// <summary>How many calls have come in, run or skipped. Not counted while the method is unpatched.</summary>
    public long Calls => _calls;

    internal bool Active => _taps.Length > 0 || _skips.Length > 0;

    /// <summary>Runs before the call.</summary>
    public System.IDisposable Before(System.Action<TCall> before)
    {
        if (before is null)
        {
            throw new System.ArgumentNullException(nameof(before));
        }
        return Add(new Bracket<TCall>.Tap<bool>(this, call => { before(call); return true; }, null, null));
    }

    /// <summary>Runs after the call, with <paramref name="ran"/> saying whether it ran.</summary>
    public System.IDisposable After(System.Action<TCall, bool> after)
    {
        if (after is null)
        {
            throw new System.ArgumentNullException(nameof(after));
        }
        return Add(new Bracket<TCall>.Tap<bool>(this, null, (call, _, ran) => after(call, ran), null));
    }

    /// <summary>Like <see cref="Before"/>/<see cref="After"/> but with a per-call state carried from one to the other; <paramref name="faulted"/> is run instead of
    /// <paramref name="after"/> if the call throws.</summary>
    public System.IDisposable Around<TState>(System.Func<TCall, TState> before, System.Action<TCall, TState, bool> after,
        System.Action<TCall, TState, System.Exception>? faulted = null)
        => Add(new Bracket<TCall>.Tap<TState>(this, before ?? throw new System.ArgumentNullException(nameof(before)), after, faulted));

    /// <summary>A call for which any live skip says yes is skipped. Skips are asked in the order they were given; a skip that throws is logged once and counts as not having
    /// said yes.</summary>
    public System.IDisposable Skip(System.Func<TCall, bool> skip)
    {
        if (skip is null)
        {
            throw new System.ArgumentNullException(nameof(skip));
        }

        // Copy, append and swap instead of resizing in place; a dispatch already walking the old
        // array is left undisturbed.
        var taps = _taps;
        var skips = _skips;
        var combined = new System.Func<TCall, bool>[skips.Length + 1];
        System.Array.Copy(skips, combined, skips.Length);
        combined[skips.Length] = skip;
        Apply(taps, combined);
        // The removal reads the live arrays at dispose time, not the snapshot taken here, so
        // subscriptions added or removed in between survive it.
        return new Subscription(() => Apply(_taps, System.Array.FindAll(_skips, other => !ReferenceEquals(other, skip))));
    }

    private System.IDisposable Add(ITap tap)
    {
        var taps = _taps;
        var combined = new ITap[taps.Length + 1];
        System.Array.Copy(taps, combined, taps.Length);
        combined[taps.Length] = tap;
        Apply(combined, _skips);
        // Matches on reference, so the same handler subscribed twice gets two separate taps, and
        // each dispose removes only its own.
        return new Subscription(() => Apply(System.Array.FindAll(_taps, other => other != tap), _skips));
    }

    private void Apply(ITap[] taps, System.Func<TCall, bool>[] skips)
    {
        // Any skip needs the prefix, because skipping is only possible ahead of the call.
        var needed = (skips.Length > 0 ? PatchKinds.Prefix : PatchKinds.None);
        foreach (var tap in taps)
        {
            needed |= tap.Kinds;
        }
        // Patch for new kinds before publishing the arrays, so a new handler is never live without
        // the patch that calls it.
        if ((needed & ~_on) != 0) // something new is wanted: patch for it
        {
            _on = Patches.Set(_module, _patches, _on | needed);
        }

        // Publish between the two patch steps: widen first, narrow last, so the live handlers are
        // always covered by what is patched.
        _taps = taps;
        _skips = skips;
        // Unpatch only after the handlers that needed it are gone, so no call reaches a
        // half-removed set.
        if ((_on & ~needed) != 0) // something is no longer needed: unpatch it
        {
            _on = Patches.Set(_module, _patches, needed);
        }
    }

    internal void RunBefore(TCall call)
    {
        // Counted here when a prefix is patched; RunAfter counts instead when it is not, so each
        // call is counted once.
        _calls++;
        foreach (var tap in _taps)
        {
            tap.Before(call);
        }
    }

    internal bool Skipped(TCall call)
    {
        foreach (var skip in _skips)
        {
            try
            {
                // The first yes wins; later skips are not asked for that call.
                if (skip(call))
                {
                    return true;
                }
            }
            catch (System.Exception e)
            {
                Failed("skip", e);
            }
        }
        return false;
    }

    internal void RunAfter(TCall call, bool ran)
    {
        // Without a prefix, only the epilogue sees the call, so it does the counting.
        if ((_on & PatchKinds.Prefix) == 0) // no prefix counted this call
        {
            _calls++;
        }
        var taps = _taps;
        // Reverse order, so the newest subscription's after-step runs first, mirroring the
        // before-steps.
        for (var i = taps.Length - 1; i >= 0; i--)
        {
            taps[i].After(call, ran);
        }
    }

    internal void RunFaulted(TCall call, System.Exception error)
    {
        var taps = _taps;
        for (var i = taps.Length - 1; i >= 0; i--)
        {
            taps[i].Faulted(call, error);
        }
    }

    private void Failed(string end, System.Exception? error)
        => Plugin.Logger.ErrorOnce("core-bracket-handler-failed",
            $"A {_module} handler failed ({end}): {error}");

    private sealed class Tap<TState> : ITap
    {
        private readonly Bracket<TCall> _owner;
        private readonly System.Func<TCall, TState>? _before;
        private readonly System.Action<TCall, TState, bool>? _after;
        private readonly System.Action<TCall, TState, System.Exception>? _faulted;
        // Nested calls get a before and an after each, and the after-step needs the state its own before-step made, not whatever came last. Only tracked when a
        // state is carried to an after- or faulted-step; a subscription with no before is stateless and skips the stack.
        private readonly System.Collections.Generic.Stack<TState>? _states;

        internal Tap(Bracket<TCall> owner, System.Func<TCall, TState>? before, System.Action<TCall, TState, bool>? after, System.Action<TCall, TState, System.Exception>? faulted)
        {
            _owner = owner;
            _before = before;
            _after = after;
            _faulted = faulted;
            // A state stack is kept only when a before-step's result must reach an after- or
            // faulted-step.
            if (before is not null && (after is not null || faulted is not null))
            {
                _states = new System.Collections.Generic.Stack<TState>();
            }
            // A stateful tap asks for both epilogue and faulted patches, so its pushed state is
            // always popped on either path and the stack cannot grow.
            Kinds = (before is not null ? PatchKinds.Prefix : PatchKinds.None)
                | (after is not null || _states is not null ? PatchKinds.Epilogue : PatchKinds.None)
                | (faulted is not null || _states is not null ? PatchKinds.Faulted : PatchKinds.None);
        }

        public PatchKinds Kinds { get; }

        public void Before(TCall call)
        {
            if (_before is null)
            {
                return;
            }
            // If the before-step throws, default state is still pushed, keeping pushes and pops
            // paired for nested calls.
            var state = default(TState)!;
            try
            {
                state = _before(call);
            }
            catch (System.Exception e)
            {
                _owner.Failed("before", e); // the after still runs, for anything that wants to see it
            }
            _states?.Push(state);
        }

        private bool Take(out TState state)
        {
            state = default!;
            // A stateless tap always proceeds; a stateful one with an empty stack was added
            // mid-call, after its before-step would have run.
            return _states is null || _states.TryPop(out state);
        }

        public void After(TCall call, bool ran)
        {
            if (!Take(out var state))
            {
                return; // the before-step never ran; nothing of ours happened
            }
            try
            {
                _after?.Invoke(call, state, ran);
            }
            catch (System.Exception e)
            {
                _owner.Failed("after", e);
            }
        }

        public void Faulted(TCall call, System.Exception fault)
        {
            if (!Take(out var state))
            {
                return;
            }
            try
            {
                _faulted?.Invoke(call, state, fault);
            }
            catch (System.Exception e)
            {
                _owner.Failed("faulted", e);
            }
        }
    }

    /// <summary>One subscription's handlers and the patch kinds they need.</summary>
    private interface ITap
    {
        PatchKinds Kinds { get; }
        void Before(TCall call);
        void After(TCall call, bool ran);
        void Faulted(TCall call, System.Exception error);
    }
}
