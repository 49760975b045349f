namespace ForgeCore;

/// <summary>What a mod sees of the network: its channel, the current world, the traffic
/// counters and the drop counters.</summary>
public static class Net
{
    /// <summary>The drop codes: the keys the drop counters are kept under.</summary>
    internal const string DropOversized = "net-body-oversized";
    /// <summary>
    /// These strings are the keys that Drop and Dropped use, compared ordinally. Changing one
    /// splits its counts.
    /// </summary>
    internal const string DropMalformed = "net-body-malformed";
    internal const string DropFormatsUnreadable = "net-formats-unreadable";
    internal const string DropLobbyMalformed = "net-lobby-malformed";
    internal const string DropStateSize = "net-state-size";
    internal const string DropStateInvalid = "net-state-invalid";
    internal const string DropPeerRefused = "net-peer-refused";
    internal const string DropPeerUnverified = "net-peer-unverified";
    internal const string DropManifestMalformed = "net-manifest-malformed";
    internal const string DropStaleWorld = "net-stale-world";
    internal const string DropOutOfOrder = "net-out-of-order";
    internal const string DropNotHost = "net-not-host";
    internal const string DropHelloVersion = "net-hello-version";
    internal const string DropChunk = "net-chunk-orphan";
    internal const string DropBulkVoid = "net-bulk-void";
    internal const string DropRequestStale = "net-request-stale";
    internal const string DropRequestDuplicate = "net-request-duplicate";
    internal const string DropAnswerUnknown = "net-answer-unknown";
    internal const string DropTableGap = "net-table-gap";


    /// <summary>
    /// Null until set. Open and WorldChanged throw without it, while World falls back to default.
    /// </summary>
    internal static NetNode Node { get; set; }

    /// <summary>The one node, or a named error instead of a null reference when it is
    /// missing.</summary>
    private static NetNode Process =>
        Node ?? throw new InvalidOperationException(
            "ForgeCore's network is not ready (GTFO-API missing?).");

    /// <summary>A door onto the network for one mod.</summary>
    public static NetChannel Open(string modId) => Process.Open(modId);

    /// <summary>The network's current world, or the default one when there is no node.</summary>
    public static NetWorld World => Node?.World ?? default;

    /// <summary>Fires when the network's world changes.</summary>
    public static event Action<NetWorld> WorldChanged
    {
        // Subscribing before the node exists throws; the handler is not held for later.
        add => Process.WorldChanged += value;
        remove => Process.WorldChanged -= value;
    }

    /// <summary>A copy of the four sent counters; Lossy is the part sent without
    /// delivery.</summary>
    public static NetTraffic Traffic => new(
        Interlocked.Read(in _sentMessages), Interlocked.Read(in _sentBytes),
        Interlocked.Read(in _lossyMessages), Interlocked.Read(in _lossyBytes));

    /// <summary>
    /// Reading through Interlocked keeps 64-bit values untorn. Traffic reads the four one by one,
    /// so a racing send may appear in some counts and not others.
    /// </summary>
    private static long _sentMessages, _sentBytes, _lossyMessages, _lossyBytes;

    internal static void CountSent(int bytes, NetDelivery delivery)
    {
        // Every message counts here. For example, one lossy 100-byte send adds 1 and 100 to both
        // the sent and the lossy totals.
        Interlocked.Increment(ref _sentMessages);
        Interlocked.Add(ref _sentBytes, bytes);

        if (delivery != NetDelivery.Lossy)
            return;

        Interlocked.Increment(ref _lossyMessages);
        Interlocked.Add(ref _lossyBytes, bytes);
    }


    private static readonly Dictionary<string, long> Drops = new(StringComparer.Ordinal);

    /// <summary>Counts one drop under its code and changes nothing else: no log, no clock,
    /// no state.</summary>
    public static void Drop(string code)
    {
        lock (Drops)
            Drops[code] = Drops.TryGetValue(code, out var count) ? count + 1L : 1L;
    }

    /// <summary>How many drops that code has cost so far (0 for one never seen).</summary>
    public static long Dropped(string code)
    {
        lock (Drops)
            return Drops.TryGetValue(code, out var count) ? count : 0L;
    }

    /// <summary>
    /// Never cleared, so each mod and code pair is first only once per process.
    /// </summary>
    private static readonly HashSet<(string Mod, string Code)> Noticed = [];

    /// <summary>Counts the drop and tells whether it is the first of its mod and code, so a
    /// caller warns once and every later drop only counts. Per mod and code, so one broken
    /// mod does not hide another's.</summary>
    internal static bool FirstDrop(string modId, string code)
    {
        // Counted whether or not it is the first drop.
        Drop(code);

        lock (Noticed)
            return Noticed.Add((modId, code));
    }

    /// <summary>
    /// With the default Notice, the text is discarded.
    /// </summary>
    internal static void NoteDrop(string modId, string code, string detail) =>
        Notice($"net.drop mod={modId} code={code} {detail} (later ones are only counted)");

    /// <summary>The one sink a first drop reaches: the host's log, set where the program does
    /// (ForgeCore sets it at start), so declaring and dropping stay testable without one.</summary>
    internal static Action<string>? Notice { get; set; } = _ => { };
}
