using System;
using System.Collections.Generic;
using System.Globalization;

namespace ForgeCore;

public sealed class NetChannel
{
    // How long a greeting waits for an answer before it is sent again.
    internal const double AnswerSeconds = 10;

    // The largest format list read from a player: refused before it is hashed over.
    internal const int MaxFormatsBytes = 512 * 1024;

    // The largest lobby value; its framing adds one byte on the wire.
    internal const int MaxLobbyBytes = 65536;

    // A reliable message that has not been handled yet is how far receiving can run ahead of the
    // game's ticks, so the queue is capped: past this, a reliable message is dropped.
    internal const int ReliableLimit = 8192;

    internal const string LobbyPrefix = "lobby/";
    private const string StatePrefix = "state/";
    private const string ReadyEvent = "ForgeCore/ready";

    private readonly INetTransport _transport;
    private readonly ModLog _log;
    private readonly int _capacity;
    private readonly bool _inline;

    private readonly object _gate = new object();
    private readonly Queue<(ulong, Action, bool)> _inbox = new();
    private readonly Queue<(ulong, NetHello)> _hellos = new();
    private readonly Dictionary<ulong, Peer> _peers = new();

    // Scratch lists, reused: only the game thread runs the code that fills them.
    private readonly List<ulong> _gone = new(4);
    private readonly List<ulong> _silent = new(4);
    private readonly Queue<(ulong, byte[])> _formats = new();
    private readonly Dictionary<string, Route> _routes = new(StringComparer.Ordinal);

    // This mod's messages in the order they were registered, and the fingerprint over them:
    // cached, reset when a message claims its name.
    private readonly List<NetFormat.Entry> _entries = new();
    private bool _formatDirty = true;
    private readonly List<NetLobbyValue> _lobby = new();
    private readonly ulong[] _members = new ulong[8];

    // Earliest moment an unanswered greeting is due to be checked.
    private double _nextSilent = double.PositiveInfinity;

    // Handshake messages waiting in both control queues.
    private volatile int _control;

    public string ModId { get; }
    public string Format => Fingerprint().ToString("x16", CultureInfo.InvariantCulture);

    /// <summary>
    /// The share of the session that applies to every world the mod runs.  Matched like the
    /// message formats - every player must offer the same string, or none of that player's
    /// messages are read - and offered again when it changes.  "" until set.
    /// </summary>
    public string Content
    {
        get => _content;
        set
        {
            // Setting the same value still re-offers while held, so setting Content is what clears
            // a hold.
            if (_content == (value ?? "") && !_held) return;
            _content = value ?? "";
            _held = false;
            AskAgain();
        }
    }

    private string _content = "";

    /// <summary>
    /// Withdraws this player's content from the session for now; cleared by setting Content.
    /// Everyone re-checks, and no verdict is reached about this player meanwhile.
    /// </summary>
    public void HoldContent()
    {
        if (_held) return;
        _held = true;
        AskAgain();
    }

    private bool _held;

    /// <summary>
    /// Context sent with this player's formats when another player refuses them.
    /// </summary>
    public byte[] ContentDetail { get; set; }

    /// <summary>
    /// What this player offered the last session refused with: the context saved with their
    /// formats, null if there was none.  Valid only while State(player) is Refused.
    /// </summary>
    public byte[] ContentDetailOf(ulong player) =>
        _peers.TryGetValue(player, out var peer) ? peer.ThereDetail : null;

    /// <summary>
    /// Whether the session ended with this player refused because their messages are built
    /// differently - the case the report detail covers.  Valid only while State(player) is
    /// Refused.
    /// </summary>
    public bool FormatDiffers(ulong player) =>
        _peers.TryGetValue(player, out var peer) && peer.State == PeerState.Refused
        && peer.RefusedFormat != Fingerprint();

    // Forgets every verdict and has everyone greeted again, with the fingerprint and content as
    // they now read.
    private void AskAgain()
    {
        foreach (var peer in _peers.Values)
        {
            peer.State = PeerState.Unknown;
            peer.Greeted = false;
            peer.ReportedSilent = false;
            peer.Answered = false;
            peer.Retries = 0;
            peer.RefusedFormat = peer.RefusedContent = 0;
            peer.Reported = false;
            peer.There = null;
            peer.ThereDetail = null;
        }

        _greetAgain = true;
    }

    private ulong Fingerprint()
    {
        // Hashed once per change to the registered messages rather than per greeting.
        if (_formatDirty)
        {
            _format = NetFormat.Fingerprint(_entries);
            _formatDirty = false;
        }

        return _format;
    }

    private bool _greetAgain;
    private bool _announce;
    private ulong _format;
    private int _memberCount;

    private bool _live;       // The owning mod's own flag: it is running the world.
    private bool _localReady;     // The mod's own flag: it is ready.

    // FollowWorld: what is true now, when the mod computes it each tick.
    private Func<bool> _built;
    private bool _up;
    private bool _ended;                 // The level ended; stand down until the old world is gone
    private ulong _minted;               // The last epoch this host handed out

    // The epoch the current one replaced: kept, so a checkpoint reload steps the host's
    // high-water mark back one step instead of refusing the same world again.
    private ulong _prevEpoch;

    public bool Live
    {
        get => _live;
        set
        {
            if (_live == value) return;
            _live = value;
            _announce = true;
        }
    }

    public bool Ready
    {
        get => _localReady;
        set
        {
            if (_localReady == value) return;
            _localReady = value;
            _announce = true;
        }
    }

    public event Action EpochChanged;

    public void EnableReadiness()
    {
        if (_readiness) return;
        _readiness = true;
        On<NetReady>(ReadyEvent, OnReady);
    }

    public event Action<ulong> PeerSynced;
    public event Action<ulong> PeerSilent;

    public bool HostReady => _hostReady;

    public bool PeerReady(ulong player) =>
        State(player) == PeerState.Compatible && _ready.TryGetValue(player, out var ready) && ready;

    private void SendReady(ulong to)
    {
        // Clients send nothing until they hold an epoch; the host sends even at zero.
        if (!Live || !_readiness || (!IsHost && _epoch == 0)) return;
        var message = new NetReady { Epoch = _epoch, Ready = Ready ? 1 : 0 };
        if (to != 0)
        {
            To(to, ReadyEvent, message);
            return;
        }

        if (IsHost)
        {
            Broadcast(ReadyEvent, message);
            return;
        }

        TryToHost(ReadyEvent, message);
    }

    public void ResetWorld()
    {
        if (_epochFrom != 0 && _epoch != 0) _highWater[_epochFrom] = _epoch;
        _epoch = 0;
        _epochFrom = 0;
        _hostReady = false;
        _ready.Clear();
    }

    internal bool FollowsWorld => _built != null;

    public event Action WorldReset;

    public void FollowWorld(Func<bool> ready)
    {
        if (_built != null) throw new InvalidOperationException($"{ModId} already follows the world.");
        _built = ready;
        EnableReadiness();
        GameEvents.MasterChanged += Restart;
        GameEvents.MasterMigrated += Restart;
        GameEvents.CheckpointReloaded += Restart;
        GameEvents.LevelEnded += EndWorld;
    }

    internal void Restart()
    {
        Drop(soft: true);
        Settle();
        if (_up && !IsHost && Live) AskHost();
    }

    private void EndWorld()
    {
        if (!_up) return;
        _ended = true;
        Drop(soft: false);
    }

    private void Drop(bool soft)
    {
        if (!_up) return;
        var from = _epochFrom;
        _up = false;
        Live = false;
        ResetWorld();
        // Runs after ResetWorld, which has just raised the mark to the current epoch; a soft
        // restart lowers it back to the replaced one, so the same host's current epoch can be
        // taken again. A level end keeps the raised mark.
        if (soft && from != 0) _highWater[from] = _prevEpoch;
        Clear();
        WorldReset?.Invoke();
    }

    private void AskHost()
    {
        TryToHost(ReadyEvent, new NetReady { Epoch = 0, Ready = Ready ? 1 : 0 });
    }

    private bool _readiness;
    private ulong _epoch;
    private ulong _epochFrom;          // Whose answer _epoch came from
    private bool _hostReady;
    private const double RosterRetrySeconds = 5;

    // A player heard from before the session listed them, and since when: reported if they are
    // never listed.
    private ulong _unlisted;
    private double _unlistedSince;

    // The host's view of each player's readiness, and per host the highest epoch already taken.
    private readonly Dictionary<ulong, bool> _ready = new();
    private readonly Dictionary<ulong, ulong> _highWater = new();
    private readonly List<IPlayerStateSlot> _states = new();
    internal NetChannel(INetTransport transport, string modId, int capacity, bool inline = false)
    {
        _inline = inline;
        if (string.IsNullOrWhiteSpace(modId)) throw new ArgumentException("Name the mod (its plugin GUID).", nameof(modId));
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        _transport = transport;
        ModId = modId;
        _capacity = capacity;
        _log = Log.For(modId);
        transport.Register<NetHello>(HelloName(modId),
            (sender, hello) =>
            {
                if (_inline)
                {
                    Inline(() => Receive(sender, hello));
                    return;
                }

                lock (_gate)
                {
                    // Each handshake queue holds at most 64; past that the message is dropped and
                    // reported, not queued.
                    if (_hellos.Count < 64)
                    {
                        _hellos.Enqueue((sender, hello));
                        _control++;
                        return;
                    }
                }

                ControlOverflow();
            });
        transport.RegisterBytes(FormatsName(modId),
            (sender, data) =>
            {
                // An oversized list is refused before anything hashes over it.
                if (data == null || data.Length > MaxFormatsBytes) { OversizedBytes(sender); return; }
                if (_inline)
                {
                    Inline(() => ReceiveFormats(sender, data));
                    return;
                }

                lock (_gate)
                {
                    if (_formats.Count < 64)
                    {
                        _formats.Enqueue((sender, data));
                        _control++;
                        return;
                    }
                }

                ControlOverflow();
            });
    }

    private void OversizedBytes(ulong sender)
    {
        Net.Drop("net-body-oversized");
        _log.ErrorOnce("net-body-oversized", $"Player {sender} sent a {ModId} message that is missing or larger than ForgeCore accepts; it was dropped.");
    }

    private void ControlOverflow()
    {
        Net.Drop("net-control-overflow");
        _log.ErrorOnce("net-control-overflow", $"The handshake queue of {ModId} overflowed (64 waiting); a handshake message was dropped, so that player may stay unanswered.");
    }

    public void Pump()
    {
        Settle();
        DrainControl();
        int dropped, reliableDropped;
        lock (_gate)
        {
            dropped = _dropped;
            _dropped = 0;
            reliableDropped = _reliableDropped;
            _reliableDropped = 0;
        }

        if (reliableDropped != 0)
            _log.ErrorOnce("core-reliable-receive-queue-held-messages-more", $"Reliable receive queue of {ModId} held {ReliableLimit} messages; {reliableDropped} more were dropped.");
        if (dropped != 0)
            _log.ErrorOnce("core-lossy-receive-queue-overflowed-capacity-messages", $"Lossy receive queue of {ModId} overflowed (capacity {_capacity}); {dropped} messages were dropped.");

        while (true)
        {
            (ulong Sender, Action Work, bool Lossy) item;
            lock (_gate)
            {
                // The lock is held only per dequeue, so handlers run unlocked and may send or
                // enqueue.
                if (_inbox.Count == 0) break;
                item = _inbox.Dequeue();
                if (item.Lossy) _lossyQueued--;
            }

            // A refusal can arrive after a message was queued; the check at run time drops it
            // then.
            if (State(item.Sender) == PeerState.Refused)
            {
                Net.Drop("net-peer-refused");
                continue;
            }

            try { item.Work(); }
            catch (Exception e) { _log.ErrorOnce("core-message-handler-failed", $"A {ModId} message handler failed: {e}"); }
        }
    }

    private void Settle()
    {
        if (_built == null) return;
        if (_ended)
        {
            // Until the ended world is gone, it is not the next one.
            if (Net.WorldReady) return;
            _ended = false;
        }

        if (_up)
        {
            Live = _built();
            return;
        }

        if (!Net.WorldReady || !_built()) return;

        _up = true;
        Live = true;
        if (!IsHost)
        {
            // A client asks the host for the epoch once compatible; otherwise the sync on greeting
            // triggers it later.
            if (State(_transport.Host) == PeerState.Compatible) AskHost();
            return;
        }

        // Ticks keep epochs rising across restarts of the game; the +1 keeps them strictly rising
        // when two worlds start within one tick or the clock steps back. With _minted at 100 and a
        // clock reading of 50, the new epoch is 101.
        Epoch = _minted = Math.Max(_minted + 1, (ulong)DateTime.UtcNow.Ticks);
        EpochChanged?.Invoke();
    }

    private void OnReady(ulong sender, NetReady message)
    {
        // Zero is no player, and the local player's own echo is ignored.
        if (!Live || sender == 0 || sender == _transport.Local) return;

        // Only from a compatible player the session lists.
        if (State(sender) != PeerState.Compatible) return;
        if (!IsMember(sender)) return;
        if (IsHost)
        {
            // Only readiness for the epoch this host handed out counts; anyone on another epoch
            // is told the current one.
            if (message.Epoch == _epoch) _ready[sender] = message.Ready != 0;
            else if (_epoch != 0) SendReady(sender);
            return;
        }

        // Only the host's epoch is taken, and never one at or below an epoch already taken from
        // that host.
        if (sender != _transport.Host) return;
        _highWater.TryGetValue(sender, out var highWater);
        // A zero epoch means none, so it is never taken. Below the high-water mark is a stale
        // answer; equal to it while holding no epoch is the world just left by ResetWorld, which
        // must not be rejoined. Equal while holding that same epoch passes, so the readiness flag
        // below still refreshes.
        if (message.Epoch == 0 || message.Epoch < highWater || (_epoch == 0 && message.Epoch == highWater)) return;

        if (_epoch != message.Epoch)
        {
            // Remembered so a soft Drop can step the high-water mark back: with epoch 7 replaced
            // by 9, a checkpoint reload sets the mark to 7, and the host's re-sent 9 is accepted
            // again.
            _prevEpoch = Math.Max(_epoch, highWater);
            _epoch = message.Epoch;
            _epochFrom = sender;
            _highWater[sender] = _epoch;
            EpochChanged?.Invoke();
        }

        _hostReady = message.Ready != 0;
        SendReady(sender);
    }

    // The host and local player the last Tick saw.
    private ulong _host;
    private ulong _local;
    public void Clear()
    {
        lock (_gate)
        {
            _inbox.Clear();
            _dropped = 0;
            _reliableDropped = 0;
            _lossyQueued = 0;
        }
    }

    internal void Tick(double now, bool rosterChanged, ulong host, ulong local, ulong[] members, int memberCount)
    {
        // A new host or local player is a new session: every verdict, readiness and value learned
        // from others is discarded.
        if (host != _host || local != _local)
        {
            _host = host;
            _local = local;
            _peers.Clear();
            _ready.Clear();
            _hostReady = false;
            _greetAgain = true;
            foreach (var value in _lobby) value.ForgetAll();
            foreach (var slot in _states) slot.ForgetOthers();
        }

        if (rosterChanged)
        {
            // Only the first memberCount entries are copied; _members holds eight, so more than
            // eight members throw here.
            Array.Copy(members, _members, memberCount);
            _memberCount = memberCount;
        }

        DrainControl();
        // No session yet: greetings, readiness and silence checks wait for a host.
        if (_host == 0) return;
        if (_unlisted != 0) CheckUnlisted(now);

        if (rosterChanged || _greetAgain)
        {
            Greet(now);
        }

        if (_announce)
        {
            _announce = false;
            SendReady(0);
        }

        if (now >= _nextSilent) CheckSilent(now);
    }

    private void DrainControl()
    {
        // _control is volatile and read outside the lock as a cheap empty check; each queue is
        // still emptied under the lock, and the hellos are drained before any format lists.
        while (_control != 0)
        {
            (ulong Sender, NetHello Hello) hello;
            lock (_gate)
            {
                if (_hellos.Count == 0) break;
                hello = _hellos.Dequeue();
                _control--;
            }

            Receive(hello.Sender, hello.Hello);
        }

        while (_control != 0)
        {
            (ulong Sender, byte[] Data) formats;
            lock (_gate)
            {
                // Returns rather than breaks: nothing follows this loop.
                if (_formats.Count == 0) return;
                formats = _formats.Dequeue();
                _control--;
            }

            ReceiveFormats(formats.Sender, formats.Data);
        }
    }

    private void Greet(double now)
    {
        _greetAgain = false;
        foreach (var key in _peers.Keys)
        {
            // Collected first, since _peers cannot be changed while its keys are enumerated.
            if (Array.IndexOf(_members, key, 0, _memberCount) < 0) _gone.Add(key);
        }

        foreach (var key in _gone)
        {
            _peers.Remove(key);
            _ready.Remove(key);
            foreach (var slot in _lobby) slot.Forget(key);
            foreach (var slot in _states) slot.Forget(key);
        }

        _gone.Clear();

        for (var i = 0; i < _memberCount; i++)
        {
            var player = _members[i];
            if (!_peers.TryGetValue(player, out var peer)) _peers[player] = peer = new Peer();
            // Each member is greeted once per round; AskAgain clears Greeted to start a new one.
            if (peer.Greeted) continue;

            peer.Greeted = true;
            peer.GreetedAt = now;
            // The earliest deadline is kept, so CheckSilent runs no sooner than the first greeting
            // could time out.
            _nextSilent = Math.Min(_nextSilent, now + AnswerSeconds);
            _transport.Send(HelloName(ModId), NetHello.Of(Fingerprint(), _content, answer: false, held: _held),
                         player, NetDelivery.Reliable);
        }
    }

    // Greets again whoever has not answered in time, up to GreetingRetries times, then reports
    // them silent once.
    private void CheckSilent(double now)
    {
        // Rebuilt from the peers still waiting; stays infinite when none are.
        _nextSilent = double.PositiveInfinity;
        foreach (var pair in _peers)
        {
            var peer = pair.Value;
            // Only peers still waiting are checked: answered, decided or already reported ones are
            // skipped.
            if (!peer.Greeted || peer.State != PeerState.Unknown || peer.ReportedSilent || peer.Answered) continue;

            if (now - peer.GreetedAt < AnswerSeconds)
            {
                _nextSilent = Math.Min(_nextSilent, peer.GreetedAt + AnswerSeconds);
            }
            else if (peer.Retries < GreetingRetries)
            {
                peer.Retries++;
                peer.GreetedAt = now;
                _nextSilent = Math.Min(_nextSilent, now + AnswerSeconds);
                _transport.Send(HelloName(ModId), NetHello.Of(Fingerprint(), _content, answer: false, held: _held),
                             pair.Key, NetDelivery.Reliable);
            }
            else
            {
                peer.ReportedSilent = true;
                _silent.Add(pair.Key);
            }
        }

        // Raised after the loop: a handler that changes _peers would otherwise break the
        // enumeration.
        foreach (var player in _silent) Raise(PeerSilent, player);
        _silent.Clear();
    }

    private void Raise(Action<ulong> handlers, ulong player)
    {
        try { handlers?.Invoke(player); }
        catch (Exception e) { _log.ErrorOnce("core-peer-handler-failed", $"A {ModId} peer handler failed: {e}"); }
    }

    private void Receive(ulong sender, NetHello hello)
    {
        if (sender == 0 || sender == _transport.Local) return;
        // Greetings from players not yet on the roster are noted, not answered, as the roster may
        // lag.
        if (!IsMember(sender))
        {
            NoteUnlisted(sender);
            return;
        }

        if (!_peers.TryGetValue(sender, out var peer)) _peers[sender] = peer = new Peer();
        peer.Answered = true;
        var sameFormat = hello.Format == Fingerprint();
        var sameContent = hello.Content == Fnv.Hash64(_content);
        // Only greetings are answered; answering an answer would bounce forever.
        if (!hello.Answer)
            _transport.Send(HelloName(ModId), NetHello.Of(Fingerprint(), _content, answer: true, held: _held),
                         sender, NetDelivery.Reliable);

        // Content withdrawn on either side: no verdict until it is offered again.
        if (_held || hello.Held)
        {
            peer.State = PeerState.Unknown;
            if (hello.Held)
            {
                peer.RefusedFormat = peer.RefusedContent = 0;
                peer.Reported = false;
                peer.There = null;
                peer.ThereDetail = null;
            }

            return;
        }

        if (sameFormat && sameContent)
        {
            // A plain greeting, or a first match, counts as a fresh sync; an answer to this
            // player's own greeting from an already compatible peer does not, so lobby values and
            // readiness are not re-sent each round trip.
            var synced = peer.State != PeerState.Compatible || !hello.Answer;
            peer.State = PeerState.Compatible;
            if (!synced) return;
            foreach (var value in _lobby) SendLobby(value, sender);
            if (IsHost) SendReady(sender);
            Raise(PeerSynced, sender);
            return;
        }

        peer.State = PeerState.Refused;
        _ready.Remove(sender);
        if (sender == _host) _hostReady = false;
        foreach (var value in _lobby) value.Forget(sender);
        foreach (var slot in _states) slot.Forget(sender);
        // The same refused pair again: the formats were already sent and reported, so nothing is
        // re-sent or re-logged.
        if (peer.RefusedFormat == hello.Format && peer.RefusedContent == hello.Content) return;

        peer.RefusedFormat = hello.Format;
        peer.RefusedContent = hello.Content;
        peer.ContentDiffers = !sameContent;
        peer.Reported = false;
        peer.There = null;
        peer.ThereDetail = null;
        // With matching formats there is no per-message difference to show; without detail to
        // attach, the refusal is reported here rather than waiting on a format list.
        if (sameFormat && ContentDetail == null)
        {
            peer.Reported = true;
            Refuse(sender, "same message formats but different content");
            return;
        }

        _transport.SendBytes(FormatsName(ModId), NetFormat.Write(_entries, ContentDetail), sender, NetDelivery.Reliable);
    }

    private void ReceiveFormats(ulong sender, byte[] data)
    {
        var there = NetFormat.Read(data, out var detail);
        if (there == null)
        {
            Net.Drop("net-formats-unreadable");
            _log.ErrorOnce("net-formats-unreadable", $"Player {sender} sent an unreadable {ModId} message format list.");
            return;
        }

        if (!_peers.TryGetValue(sender, out var peer)) _peers[sender] = peer = new Peer();
        peer.There = there;
        peer.ThereDetail = detail;
        peer.Reported = false;
        ReportFormats(sender, peer);
    }

    private void ReportFormats(ulong sender, Peer peer)
    {
        if (peer.Reported || peer.State != PeerState.Refused || peer.There == null) return;
        peer.Reported = true;
        // The formats matched, so the refusal can only be the content.
        if (peer.RefusedFormat == Fingerprint())
        {
            Refuse(sender, "same message formats but different content");
            return;
        }

        var differences = NetFormat.Differences(_entries, peer.There);
        Refuse(sender, "message formats differ (" + (differences.Length == 0 ? "no per-message difference found" : differences) + ")"
                       + (peer.ContentDiffers ? " and content differs" : ""));
    }

    private int _lossyQueued;

    // Counted overflow of the two bounded queues, reported once per pump.
    private int _dropped, _reliableDropped;

    private void Refuse(ulong sender, string reason)
    {
        _log.Error("core-player-refused-messages-from-that-player", $"Player {sender} refused for {ModId}: {reason}. Messages from that player are dropped.");
        try { Refused?.Invoke(sender, reason); }
        catch (Exception e) { _log.Error("core-refusal-handler-failed", $"A {ModId} refusal handler failed: {e}"); }
    }

    private sealed class Route
    {
        internal string Event = "";
        internal NetDelivery Delivery;
    }

    // Adds a message: its name, delivery, and layout hash go to this channel's formats - the
    // same way both sides register, so the same fingerprint falls out.  The same name twice is a
    // mod bug.
    private Route Claim(string name, NetDelivery delivery, string layout)
    {
        // Throws before anything is registered, so a bad name leaves formats and routes unchanged.
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name the message.", nameof(name));
        if (_routes.ContainsKey(name))
            throw new InvalidOperationException($"{ModId} already handles message {name}.");

        var route = new Route { Event = EventName(name), Delivery = delivery };
        _routes.Add(name, route);
        _entries.Add(new NetFormat.Entry(name, delivery, Fnv.Hash64(layout)));
        _formatDirty = true;

        // The formats changed, so every peer is asked again.
        AskAgain();

        return route;
    }

    // A name a handler is registered for, because On<T>/OnBytes registered it: it is a bug to
    // send without handling, and it says so.
    private Route RouteOf(string name)
    {
        if (!_routes.TryGetValue(name, out var route))
            throw new InvalidOperationException($"{ModId} sends message {name} without handling it: register it with On or OnBytes first, which also fixes how it travels.");

        return route;
    }

    // No pump: the handler runs where the message is read.
    private void Inline(Action work)
    {
        try { work(); }
        catch (Exception e) { _log.ErrorOnce("core-message-handler-failed", $"A {ModId} message handler failed: {e}"); }
    }

    private void Enqueue(ulong sender, Action work, NetDelivery delivery)
    {
        if (_inline)
        {
            if (State(sender) == PeerState.Refused) { Net.Drop("net-peer-refused"); return; }
            Inline(work);
            return;
        }

        // Two lanes, each bounded: lossy messages up to the channel's capacity, reliable ones up
        // to ReliableLimit.  Past either, the newest message is dropped and counted.
        var lossy = delivery == NetDelivery.Lossy;
        lock (_gate)
        {
            if (lossy)
            {
                // A lossy message past capacity is counted only; the reliable lane also records a
                // Net drop.
                if (_lossyQueued >= _capacity) { _dropped++; return; }
                _lossyQueued++;
            }
            else if (_inbox.Count - _lossyQueued >= ReliableLimit)
            {
                _reliableDropped++;
                Net.Drop("net-reliable-overflow");
                return;
            }

            _inbox.Enqueue((sender, work, lossy));
        }
    }

    public string EventName(string name) => ModId + "/" + name;

    internal static string HelloName(string modId) => "ForgeCore/handshake/" + modId;

    internal static string FormatsName(string modId) => "ForgeCore/formats/" + modId;

    public void On<T>(string name, Action<ulong, T> handler) where T : unmanaged => On(name, handler, NetDelivery.Reliable);

    public void On<T>(string name, Action<ulong, T> handler, NetDelivery delivery) where T : unmanaged
    {
        if (handler == null) throw new ArgumentNullException(nameof(handler));
        var route = Claim(name, delivery, NetFormat.LayoutOf<T>());
        _transport.Register<T>(route.Event, (sender, message) =>
        {
            Enqueue(sender, () => handler(sender, message), delivery);
        });
    }

    public void OnBytes(string name, Action<ulong, byte[]> handler, NetDelivery delivery = NetDelivery.Reliable, int maxBytes = 65536)
    {
        if (handler == null) throw new ArgumentNullException(nameof(handler));
        var route = Claim(name, delivery, "bytes");
        _transport.RegisterBytes(route.Event, (sender, data) =>
        {
            if (data == null || data.Length > maxBytes) { OversizedBytes(sender); return; }
            Enqueue(sender, () => handler(sender, data), delivery);
        });
    }

    public void SendBytes(string name, byte[] data, ulong to = 0)
    {
        var route = RouteOf(name);
        _transport.SendBytes(route.Event, data, to, route.Delivery);
    }

    // Handlers that carry their own epoch: a message stamped for a world the receiver is out of
    // or not in yet is not for it.
    public void OnEpoch<T>(string name, Action<ulong, T> handler, NetDelivery delivery = NetDelivery.Reliable) where T : unmanaged, INetEpoch
    {
        if (handler == null) throw new ArgumentNullException(nameof(handler));
        On<T>(name, (sender, message) =>
        {
            // Epoch zero is never a world, so messages stamped zero are never handled.
            if (message.Epoch != 0 && message.Epoch == Epoch) handler(sender, message);
        }, delivery);
    }

    public event Action<ulong, string> Refused;

    /// <summary>
    /// The world's epoch, agreed with the host.  Setting it announces the value the next Tick.
    /// </summary>
    public ulong Epoch
    {
        get => _epoch;
        set
        {
            if (_epoch == value) return;
            _epoch = value;
            _announce = true;
        }
    }

    /// <summary>
    /// What the local client thinks of a player's ForgeCore: Unknown until their greeting is
    /// answered, then Compatible or Refused.
    /// </summary>
    public PeerState State(ulong player) =>
        _peers.TryGetValue(player, out var peer) ? peer.State
        : PeerState.Unknown;

    /// <summary>
    /// Both zero would compare equal; a zero host means no session, never host.
    /// </summary>
    public bool IsHost => _transport.Host != 0 && _transport.Host == _transport.Local;

    public bool FromHost(ulong sender) => !IsHost && _transport.Host != 0 && _transport.Host == sender;

    /// <summary>
    /// Whether the transport counts this player as human.
    /// </summary>
    public bool IsPlayer(ulong lookup) => _transport.IsHuman(lookup);

    /// <summary>
    /// How many times an unanswered greeting is sent again before the player is reported silent.
    /// </summary>
    internal const int GreetingRetries = 2;

    private sealed class Peer
    {
        internal PeerState State = PeerState.Unknown;
        internal bool Greeted;
        internal double GreetedAt;
        internal bool ReportedSilent;
        internal bool Answered;
        internal int Retries;
        internal ulong RefusedFormat;
        internal ulong RefusedContent;
        internal bool ContentDiffers;
        internal bool Reported;
        internal List<NetFormat.Entry> There;
        internal byte[] ThereDetail;
    }

    /// <summary>
    /// Sends a message to the host, if there is one; false if not.
    /// </summary>
    public bool TryToHost<T>(string name, T message) where T : unmanaged
    {
        if (_transport.Host == 0) return false;
        ToHost(name, message);
        return true;
    }

    public void ToHost<T>(string name, T message) where T : unmanaged
    {
        var route = RouteOf(name);
        // Checked after RouteOf, so an unregistered name is reported first even with no host.
        if (_transport.Host == 0) throw new InvalidOperationException($"No host to send {name} to.");
        _transport.Send(route.Event, message, _transport.Host, route.Delivery);
    }

    public void To<T>(ulong player, string name, T message) where T : unmanaged
    {
        var route = RouteOf(name);
        if (player == 0) throw new ArgumentException("Name the player.", nameof(player));
        _transport.Send(route.Event, message, player, route.Delivery);
    }

    public void Broadcast<T>(string name, T message) where T : unmanaged
    {
        var route = RouteOf(name);
        _transport.Send(route.Event, message, 0, route.Delivery);
    }

    /// <summary>
    /// A named value this channel shares for a session's life, sent reliably to every
    /// compatible player.
    /// </summary>
    public NetLobbyValue Lobby(string name)
    {
        var route = Claim(LobbyPrefix + name, NetDelivery.Reliable, "bytes");
        var value = new NetLobbyValue(this, name, _log);
        _transport.RegisterBytes(route.Event, (sender, data) =>
        {
            // The allowance is the largest value plus its one framing byte.
            if (data == null || data.Length > MaxLobbyBytes + 1) { OversizedBytes(sender); return; }
            Enqueue(sender, () => value.Receive(sender, data), NetDelivery.Reliable);
        });
        _lobby.Add(value);
        return value;
    }

    /// <summary>
    /// A named manifest, carried by a lobby value of its own.
    /// </summary>
    public NetManifest Manifest(string name)
    {
        return new NetManifest(Lobby("manifest/" + name), ModId, _log);
    }

    public PlayerStateSlot<T> PlayerState<T>(string name) where T : unmanaged => PlayerState<T>(name, Net.Clock);

    internal PlayerStateSlot<T> PlayerState<T>(string name, Func<float> clock) where T : unmanaged
    {
        // Peer drops and channel resets clear this channel's state slots too.
        var route = Claim(StatePrefix + name, NetDelivery.Reliable, NetFormat.LayoutOf<T>());
        var slot = new PlayerStateSlot<T>(this, route.Event, clock, _log);
        _transport.RegisterBytes(route.Event, (sender, data) =>
        {
            // Membership is checked when the message runs, not when it arrives, since the roster
            // may change between.
            Enqueue(sender, () => { if (IsMember(sender)) slot.Receive(sender, data); }, NetDelivery.Reliable);
        });
        _states.Add(slot);
        PeerSynced += slot.Resend;
        EpochChanged += slot.EpochTaken;
        GameEvents.LevelEnded += slot.ForgetAll;
        GameEvents.CheckpointReloaded += slot.ForgetAll;
        return slot;
    }

    internal ulong LocalPlayer => _transport.Local;

    internal void SendState(string eventName, byte[] data, ulong to)
    {
        if (_transport.Host == 0) return;
        if (to != 0)
        {
            if (IsMember(to)) _transport.SendBytes(eventName, data, to, NetDelivery.Reliable);
            return;
        }

        for (var i = 0; i < _memberCount; i++) _transport.SendBytes(eventName, data, _members[i], NetDelivery.Reliable);
    }

    // Whether the session, once there is one, lists the player.
    internal bool IsMember(ulong player) =>
        _host != 0 && Array.IndexOf(_members, player, 0, _memberCount) >= 0;

    /// <summary>
    /// A player heard from while the session does not list them - held for the retry to see,
    /// then reported (see Tick), since the roster may be late rather than gone.
    /// </summary>
    internal void NoteUnlisted(ulong player)
    {
        // Only one unlisted player is tracked at a time; others wait until it is resolved.
        if (_unlisted != 0) return;
        _unlisted = player;
        // NaN marks the start as unknown; the next Tick stamps it with its own clock.
        _unlistedSince = double.NaN;
    }

    private void CheckUnlisted(double now)
    {
        if (double.IsNaN(_unlistedSince)) _unlistedSince = now;
        // Listed in time: the note is cleared without a report.
        if (IsMember(_unlisted)) { _unlisted = 0; return; }
        if (now - _unlistedSince < RosterRetrySeconds) return;
        _log.ErrorOnce("core-player-sent-data-but-session-never", $"Player {_unlisted} sent {ModId} data but the session never listed them within {RosterRetrySeconds} s; their lobby values were dropped.");
        _unlisted = 0;
    }

    internal void SendLobby(NetLobbyValue value, ulong to)
    {
        if (_transport.Host == 0) return;
        var eventName = EventName(LobbyPrefix + value.Name);
        if (to != 0)
        {
            if (IsMember(to)) _transport.SendBytes(eventName, value.Framed(), to, NetDelivery.Reliable);
            return;
        }

        for (var i = 0; i < _memberCount; i++) _transport.SendBytes(eventName, value.Framed(), _members[i], NetDelivery.Reliable);
    }
}
