namespace ForgeUI;

/// <summary>
/// Decides which active panel may block the game, take input and hold the
/// cursor free. A panel asks each update and a stronger panel preempts the
/// holder. When the slot is free, a claim still waiting within
/// <see cref="WaitWindow"/> goes first if it outranks the caller, by priority
/// and then by how long it has waited.
/// </summary>
internal sealed class ScreenArbiter
{
    /// <summary>A claim unasked for this long is forgotten and no longer yields its turn.</summary>
    public const float WaitWindow = 0.5f;

    public string Holder => _holder?.Id;

    /// <summary>Who preempted or outranked the caller, for diagnostics.</summary>
    public string Other { get; private set; }

    public ScreenGrant Request(object key, string id, int priority, float now, Action preempted)
    {
        Other = null;
        // The holder only refreshes its timestamp. Its priority and callback stay as first
        // granted.
        if (_holder != null && _holder.Key == key)
        {
            _holder.Last = now;
            return ScreenGrant.Granted;
        }

        // A returning waiter keeps its original Since, so its waiting time accumulates across
        // asks. Its priority and callback follow the latest ask.
        var claim = Waiter(key) ?? new Claim { Key = key, Id = id, Since = now };
        claim.Priority = priority;
        claim.Last = now;
        claim.Preempted = preempted;

        if (_holder != null)
        {
            if (priority > _holder.Priority)
            {
                var old = _holder;
                Other = old.Id;
                // The holder is switched before the callback runs, so the preempted panel already
                // sees the new Holder. It is not queued and has to ask again.
                Take(claim);
                old.Preempted?.Invoke();
                return ScreenGrant.Preempted;
            }

            Wait(claim);
            Other = _holder.Id;
            return ScreenGrant.Waiting;
        }

        // With the slot free, the caller yields to any waiter that asked within WaitWindow and has
        // a higher priority, or an equal one and an earlier Since. Stale waiters are skipped but
        // stay listed.
        foreach (var waiter in _waiting)
        {
            if (ReferenceEquals(waiter, claim) || now - waiter.Last > WaitWindow) continue;
            if (waiter.Priority > priority || (waiter.Priority == priority && waiter.Since < claim.Since))
            {
                Wait(claim);
                Other = waiter.Id;
                return ScreenGrant.Waiting;
            }
        }

        Take(claim);
        return ScreenGrant.Granted;
    }

    public void Release(object key)
    {
        // Releasing drops both a held slot and any pending claim under the same key.
        if (_holder != null && _holder.Key == key) _holder = null;
        for (var i = _waiting.Count - 1; i >= 0; i--)
            if (_waiting[i].Key == key) _waiting.RemoveAt(i);
    }

    private Claim Waiter(object key)
    {
        foreach (var waiter in _waiting)
            if (waiter.Key == key) return waiter;
        return null;
    }

    private void Wait(Claim claim)
    {
        if (!_waiting.Contains(claim)) _waiting.Add(claim);
    }

    private void Take(Claim claim)
    {
        _waiting.Remove(claim);
        _holder = claim;
    }

    private sealed class Claim
    {
        internal object Key;
        internal string Id = "";
        internal int Priority;
        internal float Since;
        internal float Last;
        internal Action Preempted;
    }

    private readonly List<Claim> _waiting = new();
    private Claim _holder;
}
