using System;
using System.Collections.Generic;
using System.IO;

namespace ForgeCore;

// ───────────── One request, the answer the player wants ───────────────────
//
// A request is a reliable message that waits on exactly one answer, matched
// by number. Each request also carries the oldest number this side still
// waits on, so that the other side can forget every number below it.
//
// The receiving side keeps a ledger of what it has run, by player number, so
// a repeat is not run twice: one that was answered is answered again as
// already ran, and one still running is dropped.
//
// When the host changes, requests addressed to the host move to the new
// host; all others end. Waiting requests are resent when a peer syncs.
public readonly struct NetAnswer
{
    internal NetAnswer(uint id, ulong from, NetAnswerStatus status, byte[] body)
    {
        Id = id;
        From = from;
        Status = status;
        Body = body;
    }

    // The number that Ask returned.
    public uint Id { get; }
    public ulong From { get; }
    public NetAnswerStatus Status { get; }
    public byte[] Body { get; }
}

public sealed class NetAsk
{
    private readonly NetRequest _request;

    internal NetAsk(NetRequest request, ulong from, uint id, byte[] body)
    {
        _request = request;
        From = from;
        Id = id;
        Body = body;
    }

    public ulong From { get; }
    public uint Id { get; }
    // Never null.
    public byte[] Body { get; }
    public bool Answered { get; private set; }

    // Exactly once.
    public void Answer(byte[] body)
    {
        if (Answered) throw new InvalidOperationException("This request was already answered.");
        Answered = true;
        _request.Reply(From, Id, body);
    }
}

public sealed class NetRequest : NetChannel.IPart
{
    // How many unsettled numbers one player may have at once.
    private const int MaxSeen = 4096;
    // Request: number and oldest waiting number.
    private const int Header = 8;
    // Answer: number and status.
    private const int ResultHeader = 5;

    private readonly NetChannel _channel;
    private readonly NetChannel.Route _ask;
    private readonly NetChannel.Route _answer;
    private readonly Action<NetAsk> _serve;

    private uint _nextId;
    // Requests waiting on an answer, by number. One stands until an answer,
    // a timeout, a departure or a world change settles it.
    // _ledger holds, per player, the numbers run from them and whether each
    // was answered. Forgotten when that player leaves or the session ends.
    private readonly Dictionary<uint, Pending> _pending = [];
    private readonly Dictionary<ulong, Window> _ledger = [];
    private readonly List<uint> _ids = new(4);

    internal NetRequest(
        NetChannel channel, string name, int version,
        Action<NetAsk> serve, int maxBytes)
    {
        _channel = channel;
        _serve = serve ?? throw new ArgumentNullException(nameof(serve));
        // Each header is added to maxBytes, so a body may itself be up to maxBytes long.
        _ask = channel.Claim(name, NetDelivery.Reliable, NetScope.Checkpoint,
            true, maxBytes + Header, "request:" + NetFormat.Bytes(version),
            ReceiveAsk);
        _answer = channel.Claim(name + "/answer", NetDelivery.Reliable,
            NetScope.Checkpoint, true, maxBytes + ResultHeader,
            "answer:" + NetFormat.Bytes(version), ReceiveAnswer);
        channel.Add(this);
    }

    // Returns the number of this request. 'done' runs once: with the answer,
    // or when the player leaves, the world changes or 'seconds' pass.
    public uint Ask(ulong to, byte[] body, Action<NetAnswer> done, double seconds = 10)
    {
        if (done == null) throw new ArgumentNullException(nameof(done));
        // The first number is 1.
        var id = ++_nextId;
        var node = _channel.Node;
        var pending = new Pending
        {
            To = to,
            Body = body,
            Done = done,
            Deadline = node.Now + seconds,
            ToHost = to != 0 && to == node.Host,
        };
        _pending[id] = pending;
        // When the target is not compatible, 'done' has already run with Left before Ask returns
        // the number.
        if (_channel.Compatible(to)) SendAsk(id, pending);
        else Complete(id, NetAnswerStatus.Left);
        return id;
    }

    // To whoever is host when this goes out.
    public uint AskHost(byte[] body, Action<NetAnswer> done, double seconds = 10)
        => Ask(_channel.HostPeer, body, done, seconds);

    private void SendAsk(uint id, Pending pending)
    {
        // This request is already in _pending, so it can be the oldest. With 3 and 5 waiting,
        // sending 7 carries 3, and the receiver forgets every number below 3.
        var oldest = id;
        foreach (var number in _pending.Keys)
            if (number < oldest) oldest = number;
        var data = new byte[Header + pending.Body.Length];
        BitConverter.TryWriteBytes(data.AsSpan(), id);
        BitConverter.TryWriteBytes(data.AsSpan(4), oldest);
        pending.Body.CopyTo(data, Header);
        // Marked as sent. Resend only sends requests whose Waiting flag is set.
        pending.Waiting = false;
        _channel.Send(_ask, data, pending.To);
    }

    private void ReceiveAsk(ulong sender, byte[] data, int at)
    {
        if (data.Length - at < Header)
        {
            _channel.Malformed(_ask, sender, data.Length);
            return;
        }
        var id = BitConverter.ToUInt32(data, at);
        var floor = BitConverter.ToUInt32(data, at + 4);
        if (!_ledger.TryGetValue(sender, out var window)) _ledger[sender] = window = new Window();

        // A number below the floor is one the sender no longer waits on, so
        // every such number is let go of.
        if (floor > window.Floor)
        {
            window.Floor = floor;
            foreach (var number in window.Seen.Keys)
                if (number < floor) _ids.Add(number);
            foreach (var number in _ids) window.Seen.Remove(number);
            _ids.Clear();
        }

        // Once a player has 4096 unsettled numbers, further requests are dropped without any
        // answer, and the asker waits until its timeout.
        if (id < window.Floor || window.Seen.Count >= MaxSeen)
        {
            if (Net.FirstDrop(_channel.ModId, "net-request-stale"))
                Net.NoteDrop(_channel.ModId, "net-request-stale",
                    "request '" + _ask.Name + "' number " + id + " from player " + sender +
                    " is below the " + window.Floor + " that player had settled, or that player has " +
                    MaxSeen + " unsettled");
            return;
        }

        if (window.Seen.TryGetValue(id, out var ran))
        {
            // One that was answered is answered again as already ran; one
            // still running is dropped.
            if (ran) Send(sender, id, NetAnswerStatus.AlreadyRan, []);
            else if (Net.FirstDrop(_channel.ModId, "net-request-duplicate"))
                Net.NoteDrop(_channel.ModId, "net-request-duplicate",
                    "request '" + _ask.Name + "' number " + id + " from player " + sender +
                    " arrived again while it runs");
            return;
        }

        // Stays false until Answer is called, which may come after _serve returns.
        window.Seen[id] = false;
        try
        {
            _serve(new NetAsk(this, sender, id, data.AsSpan(at + Header).ToArray()));
        }
        catch
        {
            // A request whose handler threw counts as ran, so a repeat is answered as already ran
            // instead of being run again. The exception still propagates.
            window.Seen[id] = true;
            throw;
        }
    }

    internal void Reply(ulong to, uint id, byte[] body)
    {
        // A peer that left keeps no ledger; the answer is still sent.
        if (_ledger.TryGetValue(to, out var window) && window.Seen.ContainsKey(id))
            window.Seen[id] = true;
        Send(to, id, NetAnswerStatus.Answered, body);
    }

    private void Send(ulong to, uint id, NetAnswerStatus status, byte[] body)
    {
        var data = new byte[ResultHeader + body.Length];
        BitConverter.TryWriteBytes(data.AsSpan(), id);
        data[4] = (byte)status;
        body.CopyTo(data, ResultHeader);
        _channel.Send(_answer, data, to);
    }

    private void ReceiveAnswer(ulong sender, byte[] data, int at)
    {
        // A status byte above AlreadyRan is refused.
        if (data.Length - at < ResultHeader || data[at + 4] > (byte)NetAnswerStatus.AlreadyRan)
        {
            _channel.Malformed(_answer, sender, data.Length);
            return;
        }
        var id = BitConverter.ToUInt32(data, at);
        // The answer must come from the player the request currently targets. After a host move,
        // that is the new host.
        if (!_pending.TryGetValue(id, out var pending) || pending.To != sender)
        {
            // Late after the request was settled, or from a player it was not sent to.
            if (Net.FirstDrop(_channel.ModId, "net-answer-unknown"))
                Net.NoteDrop(_channel.ModId, "net-answer-unknown", "an answer to request '" + _ask.Name + "' number " + id +
                    " from player " + sender + " matches nothing this player waits on");
            return;
        }
        // Removed before 'done' runs, so the request is settled even if 'done' asks again.
        _pending.Remove(id);
        pending.Done(new NetAnswer(id, sender,
            (NetAnswerStatus)data[at + 4], data.AsSpan(at + ResultHeader).ToArray()));
    }

    // A handler that throws is logged once.
    private void Complete(uint id, NetAnswerStatus status)
    {
        // Returns early for a request that is already settled, so 'done' runs at most once.
        if (!_pending.Remove(id, out var pending)) return;
        try
        {
            pending.Done(new NetAnswer(id, pending.To, status, []));
        }
        catch (Exception error)
        {
            _channel.Logger.ErrorOnce("core-message-handler-failed",
                "A " + _channel.ModId + " request handler failed: " + error);
        }
    }

    // The numbers are collected first, because a handler may start new
    // requests while this enumeration is open.
    private void CompleteAll<TState>(TState state, Func<TState, Pending, bool> which, NetAnswerStatus status)
    {
        if (_pending.Count == 0) return;
        foreach (var pair in _pending)
            if (which(state, pair.Value)) _ids.Add(pair.Key);
        // Copied out and cleared before any handler runs, because handlers may reach code that
        // reuses _ids.
        var ids = _ids.ToArray();
        _ids.Clear();
        foreach (var id in ids) Complete(id, status);
    }

    // The ledger, so that a new host can take it over and does not run a
    // repeated request twice.
    public byte[] CaptureLedger()
    {
        // Layout: player count, then for each player its id, floor and number count, then each
        // number with its answered flag.
        using var buffer = new MemoryStream();
        using (var writer = new BinaryWriter(buffer))
        {
            writer.Write(_ledger.Count);
            foreach (var pair in _ledger)
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value.Floor);
                writer.Write(pair.Value.Seen.Count);
                foreach (var seen in pair.Value.Seen)
                {
                    writer.Write(seen.Key);
                    writer.Write(seen.Value);
                }
            }
        }
        return buffer.ToArray();
    }

    public void RestoreLedger(byte[] data)
    {
        using var reader = new BinaryReader(new MemoryStream(data));
        var ledger = new Dictionary<ulong, Window>();
        // The live ledger is replaced only after the whole buffer has been read. A short buffer
        // makes BinaryReader throw and leaves the current ledger as it was.
        var ledgers = reader.ReadInt32();
        for (var at = 0; at < ledgers; at++)
        {
            var window = new Window();
            ledger[reader.ReadUInt64()] = window;
            window.Floor = reader.ReadUInt32();
            var numbers = reader.ReadInt32();
            for (var number = 0; number < numbers; number++)
            {
                // Whatever was under way when captured counts as ran.
                window.Seen[reader.ReadUInt32()] = true;
                // Read only to stay in step with the layout. The stored flag is ignored.
                reader.ReadBoolean();
            }
        }
        _ledger.Clear();
        foreach (var pair in ledger) _ledger[pair.Key] = pair.Value;
    }

    void NetChannel.IPart.EndSession()
    {
        _ledger.Clear();
        CompleteAll(0, (_, _) => true, NetAnswerStatus.Left);
    }

    void NetChannel.IPart.Forget(ulong player)
    {
        _ledger.Remove(player);
        CompleteAll(player, (who, pending) => pending.To == who, NetAnswerStatus.Left);
    }

    void NetChannel.IPart.OnWorld(NetWorld old, NetWorld next)
    {
        if (_pending.Count == 0) return;
        var node = _channel.Node;
        // When the host changes and this side is not the new host, requests
        // to the host move to the new host; every other request ends.
        var moving = next.Reason == NetWorldReason.Host && !node.IsHost;
        // Gathered before CompleteAll, which clears _ids for its own use.
        if (moving)
            foreach (var pair in _pending)
                if (pair.Value.ToHost) _ids.Add(pair.Key);
        var ids = _ids.ToArray();
        _ids.Clear();
        // When moving, requests to the host stay pending. Otherwise every request ends with
        // WorldChanged.
        CompleteAll(moving, (moving, pending) => !moving || !pending.ToHost, NetAnswerStatus.WorldChanged);
        foreach (var id in ids)
            if (_pending.TryGetValue(id, out var pending))
            {
                pending.To = node.Host;
                // Marked so that the Resend below sends it. If the new host is not compatible yet,
                // it waits for that host's sync or its timeout.
                pending.Waiting = true;
            }
        Resend(node.Host);
    }

    void NetChannel.IPart.Sync(ulong player) => Resend(player);

    private void Resend(ulong player)
    {
        // Requests to an incompatible player are not sent. They stay waiting until a later sync or
        // their deadline.
        if (_pending.Count == 0 || !_channel.Compatible(player)) return;
        foreach (var pair in _pending)
        {
            if (pair.Value.Waiting && pair.Value.To == player) SendAsk(pair.Key, pair.Value);
        }
    }

    void NetChannel.IPart.Tick()
    {
        var now = _channel.Node.Now;
        // A request made at Now 100 with 10 seconds ends at the first tick where Now is 110 or
        // more.
        CompleteAll(now, (now, pending) => now >= pending.Deadline, NetAnswerStatus.TimedOut);
    }

    // ---------------------------------------------------------------------
    private sealed class Pending
    {
        internal ulong To;
        internal byte[] Body;
        internal Action<NetAnswer> Done;
        internal double Deadline;
        internal bool ToHost;
        internal bool Waiting;
    }

    private sealed class Window
    {
        internal uint Floor;
        /// <summary>
        /// False while a request is running; true once it has been answered, its handler threw, or
        /// it was restored from a ledger.
        /// </summary>
        internal readonly Dictionary<uint, bool> Seen = new();
    }
}
