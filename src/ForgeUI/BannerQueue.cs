namespace ForgeUI;

/// <summary>
/// Queues timed banners by priority. A stronger banner cuts the one showing;
/// others wait, at most <see cref="Capacity"/> of them and for at most
/// <see cref="MaxWait"/> seconds, and when the queue is full the weakest
/// waiting banner is evicted or the new one dropped. Pure so the cadence,
/// preemption, eviction and expiry rules are testable.
/// </summary>
internal sealed class BannerQueue
{
    /// <summary>
    /// How many banners may wait before the weakest is evicted or the new
    /// request is dropped.
    /// </summary>
    public const int Capacity = 4;

    /// <summary>How long any banner may wait before it expires.</summary>
    public const float MaxWait = 6f;

    /// <summary>Hold-off after a banner's time before the next one starts.</summary>
    public const float FadeSeconds = 0.5f;

    public Request Current { get; private set; }
    public float Started { get; private set; }

    /// <summary>Advances on every entry and exit, so a caller can refresh only on change.</summary>
    public int Version { get; private set; }
    public int Waiting => _waiting.Count;

    /// <summary>The banner cut or evicted by the last call, when that call displaced one.</summary>
    public Request Displaced { get; private set; }

    public BannerOutcome Show(object owner, string ownerId, int priority, string text, NoticeTone tone,
        float seconds, string sub, float now)
    {
        // Cleared first so Displaced only ever reports what this call cut, evicted or dropped.
        Displaced = null;
        // Text and sub become empty when null, and a banner shows for at least 0.3 seconds. Order
        // rises on every call and breaks priority ties in favour of the earlier request.
        var fresh = new Request(owner, ownerId, priority, text ?? "", tone, Math.Max(0.3f, seconds),
            sub ?? "", now, ++_order);
        // An owner has at most one banner waiting, so a repeat request replaces the earlier one
        // rather than stacking behind it.
        for (var i = _waiting.Count - 1; i >= 0; i--)
            if (_waiting[i].Owner == owner) _waiting.RemoveAt(i);
        // The owner's own showing banner is swapped in place with a fresh clock, and nothing
        // counts as displaced.
        if (Current == null || Current.Owner == owner)
        {
            Start(fresh, now);
            return BannerOutcome.Shown;
        }

        // Only a strictly higher priority cuts in. The cut banner is reported in Displaced and is
        // not requeued.
        if (priority > Current.Priority)
        {
            Displaced = Current;
            Start(fresh, now);
            return BannerOutcome.Preempted;
        }

        // The queue grows by one at a time, so reaching Capacity is enough to detect a full queue.
        if (_waiting.Count == Capacity)
        {
            var weak = Weakest();
            // The fresh request has the newest Order, so it loses every tie. It evicts only a
            // strictly weaker waiter. With waiting priorities 1, 2, 2, 3, a new priority-1 banner
            // is dropped and a priority-2 one evicts the 1.
            if (Outranks(_waiting[weak], fresh))
            {
                Displaced = fresh;
                return BannerOutcome.Dropped;
            }

            Displaced = _waiting[weak];
            _waiting.RemoveAt(weak);
        }

        _waiting.Add(fresh);
        return BannerOutcome.Queued;
    }

    /// <summary>Withdraws whatever the owner holds, waiting or showing, and starts the next.</summary>
    public void Hide(object owner, float now)
    {
        for (var i = _waiting.Count - 1; i >= 0; i--)
            if (_waiting[i].Owner == owner) _waiting.RemoveAt(i);
        if (Current != null && Current.Owner == owner) Next(now);
    }

    /// <summary>Ages the active banner and the queue; waiting banners that exhausted their time are returned for the caller to log.</summary>
    public void Tick(float now, List<Request> expired = null)
    {
        // Expiry counts from the original request time. It runs before the showing banner can end,
        // so an expired waiter is never promoted.
        for (var i = _waiting.Count - 1; i >= 0; i--)
            if (now - _waiting[i].Asked > MaxWait)
            {
                expired?.Add(_waiting[i]);
                _waiting.RemoveAt(i);
            }

        // A 3 second banner started at 10 gives way on the first tick at or after 13.5.
        if (Current != null && now - Started >= Current.Seconds + FadeSeconds) Next(now);
    }

    private void Next(float now)
    {
        Current = null;
        // Bumped even when nothing follows, so a caller still sees the banner leave. Start bumps
        // it a second time.
        Version++;
        if (_waiting.Count == 0) return;
        var strongest = 0;
        // Highest priority wins, and among equal priorities the oldest request wins.
        for (var i = 1; i < _waiting.Count; i++)
            if (Outranks(_waiting[i], _waiting[strongest])) strongest = i;
        var request = _waiting[strongest];
        _waiting.RemoveAt(strongest);
        Start(request, now);
    }

    private void Start(Request request, float now)
    {
        Current = request;
        Started = now;
        Version++;
    }

    private int Weakest()
    {
        // The lowest priority is picked, and among equal priorities the newest request, which is
        // the reverse of Next's choice.
        var found = 0;
        for (var i = 1; i < _waiting.Count; i++)
            if (Outranks(_waiting[found], _waiting[i])) found = i;
        return found;
    }

    private static bool Outranks(Request a, Request b) =>
        a.Priority != b.Priority ? a.Priority > b.Priority : a.Order < b.Order;

    private readonly List<Request> _waiting = new();
    private long _order;

    /// <summary>A captured banner.</summary>
    internal sealed class Request
    {
        internal Request(object owner, string ownerId, int priority, string text, NoticeTone tone,
            float seconds, string sub, float asked, long order)
        {
            Owner = owner;
            OwnerId = ownerId;
            Priority = priority;
            Text = text;
            Tone = tone;
            Seconds = seconds;
            Sub = sub;
            Asked = asked;
            Order = order;
        }

        public object Owner { get; }
        public string OwnerId { get; }
        public int Priority { get; }
        public string Text { get; }
        public NoticeTone Tone { get; }
        public float Seconds { get; }
        public string Sub { get; }
        public float Asked { get; }
        public long Order { get; }
    }
}
