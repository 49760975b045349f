using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ForgeCore;

/// <summary>
/// One mod's door onto the network node: its messages and the parts built on them (lobby values,
/// requests, checkpoint copies, tables, player state), and its verdict on each player. The node
/// carries the hellos, the world and the send queue; the channel judges what the hellos say about
/// this mod and frames, checks and reassembles its messages.
/// </summary>
/// <remarks>
/// This is the node version of the class. NetChannel.cs holds the transport version, which talks to the
/// carrier itself and is built with Net.2.cs; nothing starts that one, and it stays out of the build.
/// </remarks>
public sealed class NetChannel
{
    /// <summary>
    /// What the channel tells each part built on it: the session ended, a player left or was refused,
    /// the world moved, a player is to be sent the whole state again, and a tick passed.
    /// </summary>
    internal interface IPart
    {
        void EndSession();
        void Forget(ulong player);
        void OnWorld(NetWorld old, NetWorld next);
        void Sync(ulong player);
        void Tick();
    }

    /// <summary>One claimed message: how it travels, the world it belongs to, and who reads it.</summary>
    internal sealed class Route
    {
        internal string ModId = "";
        internal string Name = "";
        internal string Event = "";
        internal NetDelivery Delivery;
        internal NetScope Scope;
        /// <summary>Whether it goes through the node's metered send queue, in pieces, rather than
        /// straight to the carrier as one message.</summary>
        internal bool Metered;
        internal int MaxBytes;
        internal Action<ulong, byte[], int> Receive;
        /// <summary>The part whose state this carries: it is sent again when the queue lost it.</summary>
        internal IPart Owner;
        /// <summary>Bodies of this message waiting in the node's send queue.</summary>
        internal int Queued;
    }

    /// <summary>
    /// Every message starts with the world it was sent in: a 4-byte number and a 2-byte checkpoint.
    /// A kind byte follows (0 whole, 1 first piece with a 4-byte total, 2 later piece), then the data.
    /// </summary>
    private const int HeadBytes = 6;
    private const byte Whole = 0;
    private const byte First = 1;
    private const byte Later = 2;

    private const string LobbyPrefix = "lobby/";
    private const string StatePrefix = "state/";

    private readonly ModLog _log;
    private readonly List<IPart> _parts = new();
    private readonly Dictionary<ulong, Peer> _peers = new();
    private readonly Dictionary<string, Route> _routes = new(StringComparer.Ordinal);
    private readonly Dictionary<(Route Route, ulong Sender), Piece> _pieces = new();

    // This mod's messages in the order they were registered, and the fingerprint over them:
    // cached, reset when a message claims its name.
    private readonly List<NetFormat.Entry> _entries = new();
    private bool _formatDirty = true;
    private ulong _format;

    internal NetChannel(NetNode node, string modId)
    {
        Node = node;
        ModId = modId;
        _log = Log.For(modId);
    }

    public string ModId { get; }
    internal NetNode Node { get; }
    internal ModLog Logger => _log;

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

    // What the node's hello says of this channel.
    internal ulong ContentHash => Fnv.Hash64(_content);
    internal bool Held => _held;

    // Forgets every verdict and has everyone greeted again, with the fingerprint and content as
    // they now read.
    private void AskAgain()
    {
        foreach (var peer in _peers.Values)
        {
            peer.State = PeerState.Unknown;
            peer.ReportedSilent = false;
            peer.RefusedFormat = peer.RefusedContent = 0;
            peer.Reported = false;
            peer.There = null;
            peer.ThereDetail = null;
        }

        Node.GreetAgain();
    }

    internal ulong Fingerprint()
    {
        // Hashed once per change to the registered messages rather than per greeting.
        if (_formatDirty)
        {
            _format = NetFormat.Fingerprint(_entries);
            _formatDirty = false;
        }

        return _format;
    }

    public event Action<ulong> PeerSynced;
    public event Action<ulong> PeerSilent;
    public event Action<ulong, string> Refused;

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
    public bool IsHost => Node.IsHost;

    public bool FromHost(ulong sender) => !IsHost && Node.Host != 0 && Node.Host == sender;

    /// <summary>A member of the session whose channel matches this one.</summary>
    internal bool Compatible(ulong player) =>
        player != 0 && Node.IsMember(player) && State(player) == PeerState.Compatible;

    /// <summary>The host, when it is another player and its channel matches this one; otherwise 0.</summary>
    internal ulong HostPeer => !IsHost && Compatible(Node.Host) ? Node.Host : 0;

    /// <summary>Whether any member's channel matches this one.</summary>
    internal bool AnyPeer
    {
        get
        {
            for (var i = 0; i < Node.MemberCount; i++)
                if (Compatible(Node.Member(i))) return true;
            return false;
        }
    }

    private void Raise(Action<ulong> handlers, ulong player)
    {
        try { handlers?.Invoke(player); }
        catch (Exception e) { _log.ErrorOnce("core-peer-handler-failed", $"A {ModId} peer handler failed: {e}"); }
    }

    // ===================================================================
    // HANDSHAKE: what the node's hellos say about this channel
    // ===================================================================

    /// <summary>A hello named this channel: the player's fingerprint, content and hold against ours.
    /// A greeting, rather than an answer, always counts as a fresh sync.</summary>
    internal void Judge(ulong sender, ulong format, ulong content, bool held, bool greeting)
    {
        if (!_peers.TryGetValue(sender, out var peer)) _peers[sender] = peer = new Peer();
        peer.ReportedSilent = false;
        var sameFormat = format == Fingerprint();
        var sameContent = content == ContentHash;

        // Content withdrawn on either side: no verdict until it is offered again.
        if (_held || held)
        {
            peer.State = PeerState.Unknown;
            if (held)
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
            // player's own greeting from an already compatible peer does not, so the parts' states
            // are not re-sent each round trip.
            var synced = peer.State != PeerState.Compatible || greeting;
            peer.State = PeerState.Compatible;
            if (!synced) return;
            foreach (var part in _parts) part.Sync(sender);
            Raise(PeerSynced, sender);
            return;
        }

        peer.State = PeerState.Refused;
        Forget(sender, false);
        // The same refused pair again: the formats were already sent and reported, so nothing is
        // re-sent or re-logged.
        if (peer.RefusedFormat == format && peer.RefusedContent == content) return;

        peer.RefusedFormat = format;
        peer.RefusedContent = content;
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

        Node.SendFormats(sender, NetFormat.Write(ModId, _entries, ContentDetail));
    }

    /// <summary>The format list a player sent after refusing ours, with its detail.</summary>
    internal void ReceiveFormats(ulong sender, List<NetFormat.Entry> there, byte[] detail)
    {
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

    private void Refuse(ulong sender, string reason)
    {
        _log.Error("core-player-refused-messages-from-that-player", $"Player {sender} refused for {ModId}: {reason}. Messages from that player are dropped.");
        try { Refused?.Invoke(sender, reason); }
        catch (Exception e) { _log.Error("core-refusal-handler-failed", $"A {ModId} refusal handler failed: {e}"); }
    }

    /// <summary>A player whose hellos do not name this channel, or who answered none: nothing of
    /// this mod reaches them. Reported once until they speak it again.</summary>
    internal void Silent(ulong player)
    {
        if (!_peers.TryGetValue(player, out var peer)) _peers[player] = peer = new Peer();
        if (peer.State == PeerState.Compatible) Forget(player, false);
        peer.State = PeerState.Unknown;
        if (peer.ReportedSilent) return;
        peer.ReportedSilent = true;
        Raise(PeerSilent, player);
    }

    /// <summary>A player's values are gone: they left the session (and their verdict goes too) or
    /// were refused.</summary>
    internal void Forget(ulong player, bool left)
    {
        if (left)
        {
            _peers.Remove(player);
            // Removing while enumerating is allowed for a Dictionary.
            foreach (var key in _pieces.Keys)
                if (key.Sender == player) _pieces.Remove(key);
        }

        foreach (var part in _parts) part.Forget(player);
    }

    internal void EndSession()
    {
        _peers.Clear();
        _pieces.Clear();
        foreach (var part in _parts) part.EndSession();
    }

    internal void OnWorld(NetWorld old, NetWorld next)
    {
        // Pieces of a transfer framed for the old world can never be finished.
        foreach (var key in _pieces.Keys)
            if (key.Route.Scope != NetScope.Session) _pieces.Remove(key);
        foreach (var part in _parts) part.OnWorld(old, next);
    }

    internal void Tick()
    {
        foreach (var part in _parts) part.Tick();
    }

    // ===================================================================
    // MESSAGES
    // ===================================================================

    /// <summary>
    /// Adds a message: its name, delivery, and layout hash go to this channel's formats - the same
    /// way both sides register, so the same fingerprint falls out.  The same name twice is a mod bug.
    /// </summary>
    internal Route Claim(string name, NetDelivery delivery, NetScope scope, bool metered, int maxBytes,
        string layout, Action<ulong, byte[], int> receive, IPart owner = null)
    {
        // Throws before anything is registered, so a bad name leaves formats and routes unchanged.
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name the message.", nameof(name));
        if (_routes.ContainsKey(name))
            throw new InvalidOperationException($"{ModId} already handles message {name}.");

        var route = new Route
        {
            ModId = ModId, Name = name, Event = ModId + "/" + name, Delivery = delivery, Scope = scope,
            Metered = metered, MaxBytes = maxBytes, Receive = receive, Owner = owner,
        };
        _routes.Add(name, route);
        _entries.Add(new NetFormat.Entry(name, delivery, Fnv.Hash64(layout)));
        _formatDirty = true;
        Node.Transport.Register(route.Event, (sender, data) => Deliver(route, sender, data));

        // The formats changed, so every peer is asked again.
        AskAgain();

        return route;
    }

    internal void Add(IPart part) => _parts.Add(part);

    /// <summary>Sends a copy of the body: the caller may change its array afterwards. A target of 0
    /// is every compatible member.</summary>
    internal void Send(Route route, byte[] data, ulong to) =>
        SendOwned(route, route.Metered ? (byte[])data.Clone() : data, to);

    /// <summary>Sends the body as it is: the caller gives up its array, which may wait in the send
    /// queue. A target of 0 is every compatible member; nobody else is sent to.</summary>
    internal void SendOwned(Route route, byte[] data, ulong to)
    {
        if (Node.Host == 0) return;   // no session, nobody to tell
        if (to != 0)
        {
            if (Compatible(to)) SendTo(route, data, to);
            return;
        }

        for (var i = 0; i < Node.MemberCount; i++)
            if (Compatible(Node.Member(i))) SendTo(route, data, Node.Member(i));
    }

    private void SendTo(Route route, byte[] data, ulong to)
    {
        var world = Node.World;
        var head = new byte[HeadBytes];
        BitConverter.TryWriteBytes(head.AsSpan(), world.Number);
        BitConverter.TryWriteBytes(head.AsSpan(4), world.Checkpoint);
        if (route.Metered)
        {
            Node.Enqueue(route, to, head, data);
            return;
        }

        var frame = new byte[HeadBytes + 1 + data.Length];
        head.CopyTo(frame, 0);
        frame[HeadBytes] = Whole;
        data.CopyTo(frame, HeadBytes + 1);
        Node.Send(route.Event, frame, to, route.Delivery);
    }

    /// <summary>A message that does not read as its kind: counted, and noted once.</summary>
    internal void Malformed(Route route, ulong sender, int length)
    {
        if (Net.FirstDrop(ModId, Net.DropMalformed))
            Net.NoteDrop(ModId, Net.DropMalformed,
                "message '" + route.Name + "' of " + length + " bytes from player " + sender + " does not read as one");
    }

    private void Oversized(Route route, ulong sender, int length)
    {
        if (Net.FirstDrop(ModId, Net.DropOversized))
            Net.NoteDrop(ModId, Net.DropOversized,
                "message '" + route.Name + "' of " + length + " bytes from player " + sender + " is over its " + route.MaxBytes);
    }

    /// <summary>What the carrier hands in: checked for sender, world and size, put back together
    /// from its pieces, then read by the message's receiver.</summary>
    private void Deliver(Route route, ulong sender, byte[] data)
    {
        try
        {
            // Handlers must see the current membership, because a session event may be pending.
            Node.Settle();
            if (sender == 0 || sender == Node.Local) return;
            if (!Node.IsMember(sender))
            {
                // The session may list them late.
                Node.NoteUnlisted(sender);
                return;
            }

            var state = State(sender);
            if (state != PeerState.Compatible)
            {
                Net.Drop(state == PeerState.Refused ? Net.DropPeerRefused : Net.DropPeerUnverified);
                return;
            }

            if (data == null || data.Length < HeadBytes + 1)
            {
                Malformed(route, sender, data?.Length ?? 0);
                return;
            }

            var key = (route, sender);
            if (!Node.Accepts(route.Scope, BitConverter.ToUInt32(data, 0), BitConverter.ToUInt16(data, 4)))
            {
                _pieces.Remove(key);
                if (Net.FirstDrop(ModId, Net.DropStaleWorld))
                    Net.NoteDrop(ModId, Net.DropStaleWorld,
                        "message '" + route.Name + "' from player " + sender + " was sent in another world");
                return;
            }

            var at = HeadBytes + 1;
            switch (data[HeadBytes])
            {
                case Whole:
                    if (data.Length - at > route.MaxBytes) { Oversized(route, sender, data.Length - at); return; }
                    route.Receive(sender, data, at);
                    return;

                case First:
                {
                    if (data.Length < at + 4) { Malformed(route, sender, data.Length); return; }
                    var total = BitConverter.ToInt32(data, at);
                    at += 4;
                    if (total > route.MaxBytes) { Oversized(route, sender, total); return; }
                    // A first piece is never the whole body.
                    if (total <= data.Length - at) { Malformed(route, sender, data.Length); return; }
                    // A new transfer while one is unfinished: the unfinished one is lost.
                    if (_pieces.Remove(key)) Net.Drop(Net.DropOutOfOrder);
                    var piece = new Piece { Body = new byte[total], Filled = data.Length - at };
                    Array.Copy(data, at, piece.Body, 0, piece.Filled);
                    _pieces[key] = piece;
                    return;
                }

                case Later:
                {
                    if (!_pieces.TryGetValue(key, out var piece))
                    {
                        if (Net.FirstDrop(ModId, Net.DropChunk))
                            Net.NoteDrop(ModId, Net.DropChunk,
                                "a piece of message '" + route.Name + "' from player " + sender + " without its start");
                        return;
                    }

                    var length = data.Length - at;
                    if (length > piece.Body.Length - piece.Filled)
                    {
                        _pieces.Remove(key);
                        Malformed(route, sender, piece.Filled + length);
                        return;
                    }

                    Array.Copy(data, at, piece.Body, piece.Filled, length);
                    piece.Filled += length;
                    if (piece.Filled < piece.Body.Length) return;
                    _pieces.Remove(key);
                    route.Receive(sender, piece.Body, 0);
                    return;
                }

                default:
                    Malformed(route, sender, data.Length);
                    return;
            }
        }
        catch (Exception e)
        {
            _log.ErrorOnce("core-message-handler-failed", $"A {ModId} message handler failed: {e}");
        }
    }

    // ===================================================================
    // WHAT A MOD BUILDS ON ITS CHANNEL
    // ===================================================================

    /// <summary>A typed message, read on arrival, straight to the carrier; for the session's life.</summary>
    public NetEvent<T> Event<T>(string name, Action<ulong, T> handler, NetDelivery delivery) where T : unmanaged
    {
        if (handler == null) throw new ArgumentNullException(nameof(handler));
        Route route = null;
        route = Claim(name, delivery, NetScope.Session, false, Unsafe.SizeOf<T>(), NetFormat.LayoutOf<T>(),
            (sender, data, at) =>
            {
                if (!NetBody.TryRead<T>(data.AsSpan(at), out var message))
                {
                    Malformed(route, sender, data.Length);
                    return;
                }

                handler(sender, message);
            });
        return new NetEvent<T>(this, route);
    }

    /// <summary>A byte message of at most one piece (1024 bytes), straight to the carrier; lossy
    /// unless told otherwise. The version goes into the channel's formats.</summary>
    public NetBytes Bytes(string name, int version, Action<ulong, byte[]> handler, NetDelivery delivery = NetDelivery.Lossy)
    {
        if (handler == null) throw new ArgumentNullException(nameof(handler));
        var route = Claim(name, delivery, NetScope.Session, false, NetNode.ChunkBytes, NetFormat.Bytes(version),
            (sender, data, at) => handler(sender, at == 0 ? data : data.AsSpan(at).ToArray()));
        return new NetBytes(this, route);
    }

    /// <summary>
    /// A named value this channel shares for a session's life, sent reliably to every
    /// compatible player.
    /// </summary>
    public NetLobbyValue Lobby(string name) => Lobby(LobbyPrefix + name, NetScope.Session, "bytes");

    /// <summary>A value each player shares, kept for the session, the world or the checkpoint.</summary>
    internal NetLobbyValue Lobby(string name, NetScope scope, string layout) => new(this, name, scope, layout);

    /// <summary>
    /// A named manifest, carried by a lobby value of its own.
    /// </summary>
    public NetManifest Manifest(string name) => new(Lobby("manifest/" + name), ModId, _log);

    /// <summary>One value of T per player, kept for the checkpoint, stamped with its age.</summary>
    public PlayerStateSlot<T> PlayerState<T>(string name) where T : unmanaged =>
        new(Lobby(StatePrefix + name, NetScope.Checkpoint, NetFormat.LayoutOf<T>()), Node, _log);

    /// <summary>A request that waits on one answer; serve answers the other side's.</summary>
    public NetRequest Request(string name, int version, Action<NetAsk> serve, int maxBytes = 65536) =>
        new(this, name, version, serve, maxBytes);

    /// <summary>A copy the host publishes for everyone, kept for the world.</summary>
    public NetCheckpointCopy CheckpointCopy(string name, int version, int maxBytes = 65536) =>
        new(this, name, version, maxBytes);

    /// <summary>A table of byte rows the host keeps identical on every player; rowBytes below 0 lets
    /// each row have its own length.</summary>
    public NetByteTable<TKey> ByteTable<TKey>(string name, int rowBytes, int version, int maxBytes = 1048576)
        where TKey : unmanaged, IEquatable<TKey> =>
        new(this, name, rowBytes, maxBytes, rowBytes + ":" + NetFormat.Bytes(version));

    /// <summary>A table of typed rows the host keeps identical on every player.</summary>
    public NetTable<TKey, TRow> Table<TKey, TRow>(string name)
        where TKey : unmanaged, IEquatable<TKey>
        where TRow : unmanaged =>
        new(this, name);

    private sealed class Peer
    {
        internal PeerState State = PeerState.Unknown;
        internal bool ReportedSilent;
        internal ulong RefusedFormat;
        internal ulong RefusedContent;
        internal bool ContentDiffers;
        internal bool Reported;
        internal List<NetFormat.Entry> There;
        internal byte[] ThereDetail;
    }

    /// <summary>A body arriving in pieces, as far as it has come.</summary>
    private sealed class Piece
    {
        internal byte[] Body;
        internal int Filled;
    }
}
