/*
 * Carries ForgeCore's session traffic for every opened NetChannel. It tracks who is in the lobby,
 * keeps a world number that only the host mints, greets each member and reports those who never
 * answer, and meters bulk transfers through a token budget. The game's session events and the
 * transport's registered handlers feed state in. Tick, given the current time, settles membership,
 * greets, checks for silence, ticks each channel and then drains the bulk queue. Settle must run
 * before anything that reads membership, so the control handlers and NoteWorld call it first.
 * Channels reach the wire through Send and Enqueue, and learn of session, world and silence news
 * through calls guarded per channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ForgeCore
{
    /// <summary>
    /// The wire: channels, peers, world, bulk queue. Does not know Unity.
    /// "No answer" is a real outcome and must be reachable.
    /// </summary>
    internal sealed class NetNode
    {
        /// <summary>
        /// With GreetingRetries at 2, a peer that answers no hello is reported silent after three
        /// hellos sent ten seconds apart, about thirty seconds after the first.
        /// </summary>
        internal const double AnswerSeconds = 10;
        internal const int GreetingRetries = 2;
        /// <summary>
        /// RosterRetrySeconds is how long a sender missing from the session roster is watched
        /// before it is reported. AskSeconds spaces a non-host's repeated requests for the world
        /// number while it predicts one.
        /// </summary>
        private const double RosterRetrySeconds = 5;
        private const double AskSeconds = 2;

        /// <summary>Payload bytes per message, after the routing head.</summary>
        internal const int ChunkBytes = 1024;
        /// <summary>960 messages a second, to everybody together.</summary>
        internal const int RateBytes = 1024 * 960;
        /// <summary>The most a spell of quiet can bank.</summary>
        internal const int BurstBytes = 32 * 1024;
        /// <summary>Bytes the send queue holds; past this it drops, says so once,
        /// and sends state again when it can.</summary>
        internal const int QueueBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Control calls its handler only for hello, world and format bodies of at most this many
        /// bytes; longer ones are dropped unread.
        /// </summary>
        private const int MaxControlBytes = 512 * 1024;

        internal readonly INetTransport Transport;
        private readonly ModLog _log;
        /// <summary>
        /// _channels keeps the order channels were opened, which is the order a hello lists them
        /// in; _byName finds a channel by the mod id a hello or format list names.
        /// </summary>
        private readonly List<NetChannel> _channels = new List<NetChannel>();
        private readonly Dictionary<string, NetChannel> _byName =
            new Dictionary<string, NetChannel>(System.StringComparer.Ordinal);
        /// <summary>
        /// Handshake state per remote player. An entry is created when the player is greeted or its
        /// hello arrives, and all entries are cleared when the session is replaced.
        /// </summary>
        private readonly Dictionary<ulong, Peer> _peers = new Dictionary<ulong, Peer>();
        internal System.Func<float> Clock = () => 0f;

        /// <summary>
        /// Index where NextBulk starts its round-robin search.
        /// </summary>
        private int _bulkTurn;

        // STATE
        private readonly ulong[] _members = new ulong[8];
        /// <summary>
        /// _members holds the settled ids of the other players, _memberCount of them. _roster is
        /// the scratch copy Settle builds from the transport, and _added and _removed hold
        /// game-reported changes the roster has not caught up with yet. Each holds at most eight
        /// ids; further adds or removes are not recorded.
        /// </summary>
        private int _memberCount;
        private readonly ulong[] _roster = new ulong[8];
        private readonly ulong[] _added = new ulong[8];
        private int _addedCount;
        private readonly ulong[] _removed = new ulong[8];
        private int _removedCount;
        /// <summary>
        /// Scratch list of players to forget, filled and emptied within Settle and again within
        /// CheckSilent.
        /// </summary>
        private readonly List<ulong> _gone = new List<ulong>(4);
        private ulong _host;
        private ulong _local;
        /// <summary>
        /// The one non-member sender being watched, or zero when none; _unlistedSince stays NaN
        /// until the next CheckUnlisted starts its clock.
        /// </summary>
        private ulong _unlisted;
        private double _now;
        private double _unlistedSince;
        /// <summary>
        /// Starts true, so the first Settle reads the transport before anything trusts the member
        /// list.
        /// </summary>
        private bool _sessionChanged = true;

        // BUDGET
        private readonly List<Bulk> _bulk = new List<Bulk>();
        /// <summary>
        /// Total body bytes waiting in _bulk, kept in step with each Route.Queued by Enqueue and
        /// Done.
        /// </summary>
        private long _queuedBytes;
        /// <summary>States the budget would have lost, sent again when it empties.</summary>
        private readonly List<(NetChannel.IPart Owner, ulong To)> _resync =
            new List<(NetChannel.IPart, ulong)>();
        /// <summary>
        /// DrainBulk walks this copy instead of _resync, so an entry that a Sync puts back into
        /// _resync waits for a later drain and does not change the list being walked.
        /// </summary>
        private readonly List<(NetChannel.IPart Owner, ulong To)> _resyncing =
            new List<(NetChannel.IPart, ulong)>();
        /// <summary>
        /// The budget starts with a full burst. _budgetAt is NaN until the first Refill, which then
        /// only records the time.
        /// </summary>
        private double _tokens = BurstBytes;
        private double _budgetAt = double.NaN;

        // WIRE
        private bool _greetAgain;
        /// <summary>
        /// Earliest time CheckSilent has work to do; infinity means no greeted peer is awaiting an
        /// answer.
        /// </summary>
        private double _nextSilent = double.PositiveInfinity;
        private const string HelloEvent = "Forge/hello";
        private const string WorldEvent = "Forge/world";
        private const string FormatsEvent = "Forge/formats";
        private const byte HelloVersion = 1;

        /// <summary>
        /// Every control event passes through Control, so each handshake, world and format message
        /// is size-checked and sees a settled session before its handler runs.
        /// </summary>
        internal NetNode(INetTransport transport, string logId)
        {
            Transport = transport;
            _log = Log.For(logId);
            transport.Register(HelloEvent, (sender, data) =>
                Control(() => ReceiveHello(sender, data), data));
            transport.Register(WorldEvent, (sender, data) =>
                Control(() => ReceiveWorld(sender, data), data));
            transport.Register(FormatsEvent, (sender, data) =>
                Control(() => ReceiveFormats(sender, data), data));
        }

        /// <summary>Session news and message formats are read whole. ForgeCore
        /// promises each of its messages fits one per-payload budget, so anything
        /// bigger is not ForgeCore speaking.</summary>
        private void Control(System.Action work, byte[] data)
        {
            // A drop note is written only for the first such drop for this mod and reason.
            if (data == null || data.Length > MaxControlBytes)
            {
                if (Net.FirstDrop(_log.ModId, "net-body-oversized"))
                {
                    Net.NoteDrop(_log.ModId, "net-body-oversized",
                        "a handshake message was missing or too large");
                }
                return;
            }
            try
            {
                // Settling first lets the handler judge the sender against the latest member list,
                // including game events that arrived since the last tick.
                Settle();
                work();
            }
            catch (System.Exception e)
            {
                // A read past the end of a short body, or any other failure, ends here and is
                // logged once under this key; it does not reach the transport's handler.
                _log.ErrorOnce("core-handshake-failed",
                    "ForgeCore's handshake failed: " + e);
            }
        }

        // CHANNELS

        internal NetChannel Open(string modId)
        {
            // Each mod id may open one channel. Opening marks every peer ungreeted, so the next
            // tick sends hellos that name the new channel.
            if (string.IsNullOrWhiteSpace(modId))
                throw new System.ArgumentException("Name the mod (its plugin GUID).", nameof(modId));
            if (_byName.ContainsKey(modId))
                throw new System.InvalidOperationException(modId + " already opened its channel.");
            var channel = new NetChannel(this, modId);
            _byName.Add(modId, channel);
            _channels.Add(channel);
            GreetAgain();
            return channel;
        }

        // SESSION

        internal ulong Local { get { return _local; } }
        internal ulong Host { get { return _host; } }
        /// <summary>
        /// With no session both ids are zero, and the host-nonzero test keeps this false.
        /// </summary>
        internal bool IsHost { get { return _host != 0 && _host == _local; } }
        internal double Now { get { return _now; } }
        internal int MemberCount { get { return _memberCount; } }
        internal ulong Member(int index) { return _members[index]; }

        internal bool IsMember(ulong player)
        {
            // Returns false while there is no session, even for an id still left in the array.
            return _host != 0 && System.Array.IndexOf(_members, player, 0, _memberCount) >= 0;
        }

        /// <summary>Called by the game's session events so the next Tick reconciles.</summary>
        internal void NoteSession() { _sessionChanged = true; }

        // The game tells us, and the lobby agrees later. The latest word on a
        // player wins: adding cancels a pending removal and the other way round.

        internal void NotePlayerAdded(ulong player)
        {
            // Zero is never taken as a player id. An add cancels any pending removal of the same
            // id and is recorded at most once.
            if (player == 0) return;
            Take(_removed, ref _removedCount, player);
            if (System.Array.IndexOf(_added, player, 0, _addedCount) < 0 && _addedCount < _added.Length)
                _added[_addedCount++] = player;
            _sessionChanged = true;
        }

        internal void NotePlayerRemoved(ulong player)
        {
            if (player == 0) return;
            Take(_added, ref _addedCount, player);
            if (System.Array.IndexOf(_removed, player, 0, _removedCount) < 0 && _removedCount < _removed.Length)
                _removed[_removedCount++] = player;
            _sessionChanged = true;
        }

        /// <summary>
        /// Swap-remove: the last entry fills the gap, so order is not kept. For example, taking a
        /// from [a,b,c] leaves [c,b] with count 2.
        /// </summary>
        private static void Take(ulong[] list, ref int count, ulong player)
        {
            int at = System.Array.IndexOf(list, player, 0, count);
            if (at >= 0) list[at] = list[--count];
        }

        /// <summary>The game's roster and the game's events meet here. Removed ids
        /// are taken out while the roster still lists them; added ones are put in
        /// while the roster still lacks them, and wait until it reports them.</summary>
        private int Apply(int count)
        {
            // Example: the roster is [a,b], b is pending removal and c is pending addition. b
            // leaves the roster but stays pending while the transport still lists it, and c is
            // appended, giving [a,c]; c stays pending until the transport reports it. An add is
            // not appended once all eight roster slots are full.
            for (int i = 0; i < _removedCount;)
            {
                int at = System.Array.IndexOf(_roster, _removed[i], 0, count);
                if (at < 0) _removed[i] = _removed[--_removedCount];
                else { _roster[at] = _roster[--count]; i++; }
            }
            for (int i = 0; i < _addedCount;)
            {
                if (System.Array.IndexOf(_roster, _added[i], 0, count) >= 0)
                    _added[i] = _added[--_addedCount];
                else
                {
                    if (count < _roster.Length) _roster[count++] = _added[i];
                    i++;
                }
            }
            return count;
        }

        /// <summary>Copies the session into the member list and notices who left.</summary>
        internal void Settle()
        {
            // Returns at once unless a change was noted, so it is cheap to call from every
            // handler.
            if (!_sessionChanged) return;
            _sessionChanged = false;

            var host = Transport.Host;
            var local = Transport.Local;
            int count = 0;
            // Without a session, pending game events are discarded and the member list becomes
            // empty.
            if (host == 0)
            {
                _addedCount = _removedCount = 0;
            }
            else
            {
                count = Apply(Transport.Others(_roster));
            }

            var was = _host;
            // The session carries on only if there is a host now, there was one before, and the
            // local id is unchanged. A host change inside such a session keeps the peers and only
            // reports a new world.
            bool keep = host != 0 && was != 0 && local == _local;
            _host = host;
            _local = local;

            // Members missing from the new roster are collected before the member list is
            // overwritten.
            for (int i = 0; i < _memberCount; i++)
                if (System.Array.IndexOf(_roster, _members[i], 0, count) < 0)
                    _gone.Add(_members[i]);
            System.Array.Copy(_roster, _members, count);
            _memberCount = count;
            _greetAgain = true;

            // For a new session, all peer, queue and resync state is discarded and each channel
            // ends its session. The host then mints a fresh number, while a client drops any
            // number it held. Departed players need no separate handling, so _gone is simply
            // cleared.
            if (!keep)
            {
                _gone.Clear();
                _peers.Clear();
                _bulk.Clear();
                _queuedBytes = 0;
                _resync.Clear();
                _predicted = false;
                foreach (var channel in _channels)
                    Guard(channel, c => c.EndSession());
                if (IsHost) Mint(NetWorldReason.Session);
                else
                {
                    // A new session inherits a new host. Do not carry an old
                    // number across that boundary.
                    if (_world.Number != 0 || host != was) SetWorld(default, false);
                }
                return;
            }

            // In a continuing session a new host counts as a leap; each player who left loses its
            // peer record, and every channel forgets it.
            if (host != was) NoteWorld(NetWorldReason.Host);
            foreach (var player in _gone)
            {
                _peers.Remove(player);
                foreach (var channel in _channels)
                    Guard(channel, c => c.Forget(player, true));
            }
            _gone.Clear();
        }

        /// <summary>
        /// An exception from one channel is logged once against that channel's mod, so the
        /// remaining channels still get the call.
        /// </summary>
        private void Guard(NetChannel channel, System.Action<NetChannel> work)
        {
            try { work(channel); }
            catch (System.Exception e) { Log.For(channel.ModId).ErrorOnce(
                "core-handshake-failed", "ForgeCore's network state of " + channel.ModId + " failed: " + e); }
        }

        // WORLD

        internal NetWorld World { get { return _world; } }
        /// <summary>
        /// Raised from SetWorld after the channels have been told; a failing handler is logged once
        /// and does not stop the node.
        /// </summary>
        internal event System.Action<NetWorld> WorldChanged;

        /// <summary>
        /// The host mints the new number itself. A client with no number yet waits for the host. A
        /// client whose host already announced this change only marks it seen. Otherwise the client
        /// predicts the next number, and Tick asks the host every AskSeconds until a world message
        /// clears _predicted.
        /// </summary>
        internal void NoteWorld(NetWorldReason reason)
        {
            Settle();
            if (_host == 0) return;
            if (IsHost) { Mint(reason); return; }
            if (_world.Number == 0) return;

            // A world the host announced and we have not yet seen happen here is
            // the one this event reports. A Build that reports after a Checkpoint
            // is the same word.
            if (!_observed && (_world.Reason == reason ||
                (reason == NetWorldReason.Build && _world.Reason == NetWorldReason.Checkpoint)))
            {
                _observed = true;
                return;
            }
            // Start moving at once and ask the host for the number until its
            // answer arrives.
            _predicted = true;
            _askedAt = _now;
            SetWorld(Next(reason), true);
        }

        private void Mint(NetWorldReason reason)
        {
            _predicted = false;
            SetWorld(Next(reason), true);
        }

        /// <summary>A leap takes one past the highest number seen, so a host keeps
        /// counting through restarts. Leaps reset the checkpoint; checkpoints take
        /// the next one.</summary>
        private NetWorld Next(NetWorldReason reason)
        {
            // Example with world (5,2) and a highest of 7: a Checkpoint gives (5,3), and any other
            // reason gives (8,0). A Checkpoint with no number yet is treated as a leap, giving
            // (highest+1, 0).
            if (reason != NetWorldReason.Checkpoint || _world.Number == 0)
                return new NetWorld(System.Math.Max(_highest, _world.Number) + 1, 0, reason);
            return new NetWorld(_world.Number, (ushort)(_world.Checkpoint + 1), reason);
        }

        private void SetWorld(NetWorld next, bool observed)
        {
            // _highest never goes down. As host, the new world goes at once to each member that
            // has answered a hello; other members receive it first thing in their next hello.
            var old = _world;
            _world = next;
            _observed = observed;
            _highest = System.Math.Max(_highest, next.Number);
            if (IsHost)
                for (int i = 0; i < _memberCount; i++)
                    if (_peers.TryGetValue(_members[i], out var peer) && peer.Answered)
                        SendWorld(_members[i], next.Reason);
            foreach (var channel in _channels)
                Guard(channel, c => c.OnWorld(old, next));
            try { WorldChanged?.Invoke(next); }
            catch (System.Exception e) { _log.ErrorOnce("core-world-handler-failed",
                "A world-change handler failed: " + e); }
        }

        private void SendWorld(ulong to, NetWorldReason reason)
        {
            // number, checkpoint, reason.
            var body = new byte[7];
            // Layout: bytes 0 to 3 hold the number, bytes 4 and 5 the checkpoint, byte 6 the
            // reason. ReceiveWorld reads them back with BitConverter in the same order.
            System.BitConverter.TryWriteBytes(body.AsSpan(0), _world.Number);
            System.BitConverter.TryWriteBytes(body.AsSpan(4), _world.Checkpoint);
            body[6] = (byte)reason;
            Send(WorldEvent, body, to, NetDelivery.Reliable);
        }

        private void ReceiveWorld(ulong sender, byte[] data)
        {
            // Rejects a body of the wrong length, a zero sender, or a message from this player
            // itself.
            if (data.Length != 7 || sender == 0 || sender == _local)
            {
                if (Net.FirstDrop(_log.ModId, "net-body-malformed"))
                {
                    Net.NoteDrop(_log.ModId, "net-body-malformed",
                        "a world message of " + data.Length + " bytes");
                }
                return;
            }
            var reason = (NetWorldReason)data[6];
            // A Request carries no number. Only the host answers it, and only to a member.
            if (reason == NetWorldReason.Request)
            {
                // A member asks for the number; only the host answers.
                if (IsHost && IsMember(sender)) SendWorld(sender, _world.Reason);
                return;
            }
            // Only the current host may announce a world, and a host ignores announcements from
            // others.
            if (sender != _host || IsHost)
            {
                if (Net.FirstDrop(_log.ModId, "net-not-host"))
                {
                    Net.NoteDrop(_log.ModId, "net-not-host",
                        "a world announced by player " + sender + ", who is not the host");
                }
                return;
            }
            var next = new NetWorld(System.BitConverter.ToUInt32(data, 0),
                                    System.BitConverter.ToUInt16(data, 4), reason);
            // Any answer from the host ends a prediction. If number and checkpoint match but the
            // reason differs, the host announced this same world for another cause. Only the
            // reason is recorded and the world is marked unobserved, so the matching local
            // NoteWorld is absorbed; no channel or handler is told.
            _predicted = false;
            if (next.Number == _world.Number && next.Checkpoint == _world.Checkpoint)
            {
                if (_world.Reason != reason)
                {
                    _world = next;
                    _observed = false;
                }
                return;
            }
            // A different number or checkpoint is adopted as unobserved, so the matching local
            // event that follows does not move the world again.
            SetWorld(next, false);
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||. Session scope always passes; any other scope needs a
        /// known world with the same number, and a scope other than World also needs the same
        /// checkpoint. For example, with world (5,2), a World-scoped (5,1) passes but a
        /// Checkpoint-scoped (5,1) does not.
        /// </summary>
        internal bool Accepts(NetScope scope, uint number, ushort checkpoint)
        {
            return scope == NetScope.Session || _world.Number != 0
                && number == _world.Number
                && (scope == NetScope.World || checkpoint == _world.Checkpoint);
        }

        // HANDSHAKE

        internal void GreetAgain()
        {
            // Nothing is final until every member has spoken again.
            foreach (var peer in _peers.Values)
            {
                // All four fields are reset together, so silence counting starts over from the
                // next hello.
                peer.Greeted = false;
                peer.ReportedSilent = false;
                peer.Answered = false;
                peer.Retries = 0;
            }
            _greetAgain = true;
        }

        /// <summary>
        /// Creates peer records for new members and sends one hello to each member not yet greeted,
        /// scheduling a silence check AnswerSeconds later.
        /// </summary>
        private void Greet(double now)
        {
            _greetAgain = false;
            for (int i = 0; i < _memberCount; i++)
            {
                var player = _members[i];
                if (!_peers.TryGetValue(player, out var peer)) _peers[player] = peer = new Peer();
                if (peer.Greeted) continue;
                peer.Greeted = true;
                peer.GreetedAt = now;
                _nextSilent = System.Math.Min(_nextSilent, now + AnswerSeconds);
                SendHello(player, false);
            }
        }

        /// <summary>
        /// Rebuilds _nextSilent from scratch, leaving it infinite when no peer is pending. Peers
        /// that were never greeted, that answered, or that were already reported are skipped.
        /// </summary>
        private void CheckSilent(double now)
        {
            _nextSilent = double.PositiveInfinity;
            foreach (var (player, peer) in _peers)
            {
                if (!peer.Greeted || peer.ReportedSilent || peer.Answered) continue;
                if (now - peer.GreetedAt < AnswerSeconds)
                {
                    // Not due yet: stop polling until it is.
                    _nextSilent = System.Math.Min(_nextSilent, peer.GreetedAt + AnswerSeconds);
                    continue;
                }
                if (peer.Retries < GreetingRetries)
                {
                    // One lost greeting must not declare the peer lost.
                    peer.Retries++;
                    peer.GreetedAt = now;
                    _nextSilent = System.Math.Min(_nextSilent, now + AnswerSeconds);
                    SendHello(player, false);
                    continue;
                }
                // The report is made once; ReportedSilent stays set until GreetAgain clears it.
                peer.ReportedSilent = true;
                _gone.Add(player);
            }
            foreach (var player in _gone)
            {
                _log.Error("core-player-silent",
                    "Player " + player + " answered none of ForgeCore's greetings: ForgeCore is missing "
                    + "there or is a build that does not speak this handshake. No Forge mod talks to that player.");
                foreach (var channel in _channels) Guard(channel, c => c.Silent(player));
            }
            _gone.Clear();
        }

        /// <summary>
        /// Hello layout: version byte, answer flag, highest world number seen, channel count as one
        /// byte. Then, per channel: the mod id as a length-prefixed UTF-8 string, the format
        /// fingerprint, the content hash and the held flag. ReceiveHello reads them in this order.
        /// </summary>
        private void SendHello(ulong to, bool answer)
        {
            // The world first. The other side must already hold it when these
            // formats and hashes arrive.
            if (IsHost) SendWorld(to, _world.Reason);
            using (var ms = new MemoryStream())
            {
                // The writer leaves the stream open, so ms.ToArray still works after the writer
                // has flushed and been disposed.
                using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
                {
                    w.Write(HelloVersion);
                    w.Write(answer);
                    w.Write(_highest);
                    w.Write((byte)_channels.Count);
                    foreach (var channel in _channels)
                    {
                        w.Write(channel.ModId);
                        w.Write(channel.Fingerprint());
                        w.Write(channel.ContentHash);
                        w.Write(channel.Held);
                    }
                }
                Send(HelloEvent, ms.ToArray(), to, NetDelivery.Reliable);
            }
        }

        private void ReceiveHello(ulong sender, byte[] data)
        {
            // Hellos with a zero sender or from this player itself are ignored without a note.
            if (sender == 0 || sender == _local) return;
            if (!IsMember(sender))
            {
                // A peer may reach the channel before our own session event reports
                // the lobby. Watch it briefly and report it if the session never
                // lists it.
                NoteUnlisted(sender);
                return;
            }
            // On a version mismatch the drop is counted and logged once, and nothing more is read.
            if (data.Length == 0 || data[0] != HelloVersion)
            {
                Net.Drop("net-hello-version");
                _log.ErrorOnce("net-hello-version", "Player " + sender
                    + " speaks ForgeCore handshake version " + (data.Length == 0 ? "none" : data[0].ToString())
                    + ", this build speaks " + HelloVersion + ". No Forge mod talks to that player; both sides need the same ForgeCore.");
                return;
            }
            bool answer;
            uint theirHighest;
            (string ModId, ulong Format, ulong Content, bool Held)[] theirChannels;
            using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                r.ReadByte();
                answer = r.ReadBoolean();
                theirHighest = r.ReadUInt32();
                byte count = r.ReadByte();
                theirChannels = new (string, ulong, ulong, bool)[count];
                for (int i = 0; i < count; i++)
                    theirChannels[i] = (r.ReadString(), r.ReadUInt64(), r.ReadUInt64(), r.ReadBoolean());
            }
            // Taking the sender's highest number keeps any later leap minted here above every
            // number either side has seen.
            _highest = System.Math.Max(_highest, theirHighest);

            // Any hello, greeting or answer, counts as an answer to our greeting.
            if (!_peers.TryGetValue(sender, out var peer)) _peers[sender] = peer = new Peer();
            peer.Answered = true;

            // An Answer never greets again. Two sides sending at once is normal;
            // sending again would make the exchange endless.
            if (!answer)
            {
                // Marking the peer greeted here stops Greet from sending a second, unneeded
                // greeting.
                SendHello(sender, true);
                if (!peer.Greeted) { peer.Greeted = true; peer.GreetedAt = _now; }
            }

            // Mod ids this build has no channel for are skipped. Each shared channel judges the
            // sender's format, content and held flag, and is told whether the hello was a
            // greeting.
            var named = new HashSet<NetChannel>();
            foreach (var (modId, format, content, held) in theirChannels)
            {
                if (!_byName.TryGetValue(modId, out var channel)) continue;   // no mod here uses it
                named.Add(channel);
                Guard(channel, c => c.Judge(sender, format, content, held, !answer));
            }
            // Anything we use that they did not name is unusable for them.
            foreach (var channel in _channels)
                if (!named.Contains(channel))
                    Guard(channel, c => c.Silent(sender));
        }

        internal void SendFormats(ulong to, byte[] data)
        {
            Send(FormatsEvent, data, to, NetDelivery.Reliable);
        }

        /// <summary>
        /// The format list must parse and name an open channel; otherwise the drop is counted and
        /// logged once.
        /// </summary>
        private void ReceiveFormats(ulong sender, byte[] data)
        {
            var entries = NetFormat.Read(data, out string modId, out byte[] content);
            if (entries == null || !_byName.TryGetValue(modId, out var channel))
            {
                Net.Drop("net-formats-unreadable");
                _log.ErrorOnce("net-formats-unreadable", "Player " + sender + " sent an unreadable message format list.");
                return;
            }
            channel.ReceiveFormats(sender, entries, content);
        }

        internal void NoteUnlisted(ulong player)
        {
            // Only the first unlisted sender is watched; others are ignored until the watch ends.
            // Its clock starts at the next tick.
            if (_unlisted != 0) return;
            _unlisted = player;
            _unlistedSince = double.NaN;
        }

        private void CheckUnlisted(double now)
        {
            if (double.IsNaN(_unlistedSince)) _unlistedSince = now;
            // Another session event may have listed the peer before this tick. In
            // a non-member case the deadline below survives to report the miss.
            if (IsMember(_unlisted)) { _unlisted = 0; return; }
            // Once the deadline passes, the miss is logged once and the watch ends.
            if (now - _unlistedSince < RosterRetrySeconds) return;
            _log.ErrorOnce("core-player-sent-data-but-session-never",
                "Player " + _unlisted + " sent Forge data but the session never listed them within "
                + RosterRetrySeconds + " s; it was dropped.");
            _unlisted = 0;
        }

        // ===================================================================
        // WIRE AND BUDGET
        // ===================================================================

        /// <summary>The only path to the carrier, so every byte is counted and
        /// metered ones spend the budget.</summary>
        internal void Send(string name, byte[] data, ulong to, NetDelivery delivery)
        {
            // Only Reliable sends spend tokens. The debt stops at -BurstBytes, so a full refill
            // from there takes 32768 / 983040, about 33 ms.
            Transport.Send(name, data, to, delivery);
            Net.CountSent(data.Length, delivery);
            if (delivery == NetDelivery.Reliable)
                _tokens = System.Math.Max(-BurstBytes, _tokens - data.Length);
        }

        internal void Enqueue(NetChannel.Route route, ulong to, byte[] head, byte[] body)
        {
            // The queue counts as full only when it already holds bytes, so a lone body larger
            // than QueueBytes is accepted into an empty queue. Example: 4,100,000 bytes waiting
            // plus a 100,000-byte body exceeds 4,194,304, so the body is refused.
            if (_queuedBytes != 0 && _queuedBytes + body.Length > QueueBytes)
            {
                if (Net.FirstDrop(route.ModId, "net-bulk-void"))
                {
                    Net.NoteDrop(route.ModId, "net-bulk-void",
                        "message '" + route.Name + "' of " + body.Length + " bytes to player " + to
                        + " found the send queue full (" + _queuedBytes + " bytes waiting)"
                        + (route.Owner != null ? "; its state is sent again once the queue empties" : "; it is lost"));
                }
                // A state distribution cannot fall behind: the part re-sends the
                // absolute state once the queue empties.
                if (route.Owner != null && !_resync.Contains((route.Owner, to)))
                    _resync.Add((route.Owner, to));
                return;
            }
            // Each entry is stamped with the current world, so DrainBulk can drop it after a leap.
            route.Queued++;
            _queuedBytes += body.Length;
            _bulk.Add(new Bulk { Route = route, To = to, Head = head, Body = body, Stamp = _world });
        }

        /// <summary>
        /// Linear scan matching route by reference and destination.
        /// </summary>
        internal bool Waiting(NetChannel.Route route, ulong to)
        {
            foreach (var bulk in _bulk)
                if (bulk.To == to && ReferenceEquals(bulk.Route, route)) return true;
            return false;
        }

        /// <summary>
        /// Keeps Route.Queued and _queuedBytes in step with the list.
        /// </summary>
        private void Done(int index)
        {
            var bulk = _bulk[index];
            _bulk.RemoveAt(index);
            bulk.Route.Queued--;
            _queuedBytes -= bulk.Body.Length;
        }

        /// <summary>Round robin over destinations, so a 256 KB item for one player
        /// cannot hold back every transfer to the other players.</summary>
        private int NextBulk()
        {
            // Returns only an entry that is the earliest queued for its destination, so each
            // player's messages go out in order while destinations take turns. Example: for [A1,
            // A2, B1] with the turn at 1, A2 waits behind A1, so B1 is chosen. Entry 0 always
            // qualifies, so a non-empty queue always yields one.
            int count = _bulk.Count;
            for (int i = 0; i < count; i++)
            {
                int index = (_bulkTurn + i) % count;
                var to = _bulk[index].To;
                bool first = true;
                for (int j = 0; j < index && first; j++)
                    first = _bulk[j].To != to;
                if (first) return index;
            }
            return 0;
        }

        private void DrainBulk()
        {
            // One chunk is sent per pass while tokens remain positive; the last pass may overdraw,
            // within the limit Send sets.
            while (_bulk.Count != 0 && _tokens > 0)
            {
                int index = NextBulk();
                var bulk = _bulk[index];
                _bulkTurn = index;
                var scope = bulk.Route.Scope;
                if (!IsMember(bulk.To) || (scope != NetScope.Session && (
                    bulk.Stamp.Number != _world.Number
                    || scope == NetScope.Checkpoint && bulk.Stamp.Checkpoint != _world.Checkpoint)))
                {
                    // The player left, or a leap happened mid-transfer. Stop
                    // rather than ship pieces no receiver can be waiting on.
                    Done(index);
                    Net.Drop("net-bulk-void");
                    continue;
                }
                // A frame is the route head, a tag byte, a 4-byte total length on the first of
                // several frames, then up to ChunkBytes of body. Example: a 3000-byte body goes as
                // tag 1 with length 3000 and 1024 bytes, then tag 2 with 1024, then tag 2 with
                // 952. A 500-byte body goes as one tag-0 frame.
                int chunk = System.Math.Min(ChunkBytes, bulk.Body.Length - bulk.Offset);
                bool first = bulk.Offset == 0;
                bool single = first && chunk == bulk.Body.Length;
                var frame = new byte[bulk.Head.Length + (first && !single ? 5 : 1) + chunk];
                bulk.Head.CopyTo(frame, 0);
                int at = bulk.Head.Length;
                frame[at++] = single ? (byte)0 : first ? (byte)1 : (byte)2;
                if (first && !single)
                {
                    System.BitConverter.TryWriteBytes(frame.AsSpan(at), bulk.Body.Length);
                    at += 4;
                }
                System.Array.Copy(bulk.Body, bulk.Offset, frame, at, chunk);
                Send(bulk.Route.Event, frame, bulk.To, NetDelivery.Reliable);
                bulk.Offset += chunk;
                // A finished entry is removed and later entries shift down, so _bulkTurn already
                // points past it. After a partial chunk the next search starts past this entry,
                // passing the turn to another destination.
                if (bulk.Offset >= bulk.Body.Length) Done(index);
                else _bulkTurn = index + 1;
            }
            // Resync waits until the queue is at most half full (2 MiB), so resent states do not
            // refill it at once. Members who left are skipped.
            if (_resync.Count != 0 && _queuedBytes <= QueueBytes / 2)
            {
                _resyncing.AddRange(_resync);
                _resync.Clear();
                foreach (var (owner, to) in _resyncing)
                {
                    if (!IsMember(to)) continue;
                    try { owner.Sync(to); }
                    catch (System.Exception e) { _log.ErrorOnce("core-handshake-failed",
                        "ForgeCore's network state failed to send again after a full send queue: " + e); }
                }
                _resyncing.Clear();
            }
        }

        // TICK

        private void Refill(double now)
        {
            // Example: with tokens at 0, 10 ms adds 9830.4 tokens, and a full burst returns after
            // about 33 ms. Time that stands still or goes backward adds nothing.
            if (!double.IsNaN(_budgetAt) && now > _budgetAt)
                _tokens = System.Math.Min(BurstBytes, _tokens + (now - _budgetAt) * RateBytes);
            _budgetAt = now;
        }

        /// <summary>The clock arrives as a parameter, so this is deterministic.</summary>
        internal void Tick(double now)
        {
            // Refill runs even with no channels, so budget time stays current. Settle comes before
            // greeting and silence checks, and channel ticks come before DrainBulk so what they
            // queue can go out in the same tick.
            _now = now;
            Refill(now);
            if (_channels.Count == 0) return;   // the game continues, unchanged
            Settle();
            if (_host == 0) return;   // no session, nobody to talk to
            if (_unlisted != 0) CheckUnlisted(now);
            if (_greetAgain) Greet(now);
            if (now >= _nextSilent) CheckSilent(now);
            // Ask the host again until its answer ends the prediction.
            if (_predicted && now - _askedAt >= AskSeconds)
            {
                _askedAt = now;
                // A seven-byte body passes the host's length check in ReceiveWorld; its reason
                // byte is the ask.
                var ask = new byte[7];
                ask[6] = (byte)NetWorldReason.Request;
                Send(WorldEvent, ask, _host, NetDelivery.Reliable);
            }
            foreach (var channel in _channels)
                Guard(channel, c => c.Tick());
            DrainBulk();
        }

        /// <summary>
        /// World number 0 means no world is known. _highest is the largest number seen here or in
        /// any hello. _observed tells whether the current world's change has been seen locally.
        /// _predicted and _askedAt drive the repeated ask in Tick.
        /// </summary>
        private NetWorld _world;
        private uint _highest;
        private bool _observed;
        private bool _predicted;
        private double _askedAt;

        /// <summary>
        /// Greeted, GreetedAt and Retries follow the hello schedule; Answered and ReportedSilent
        /// end it.
        /// </summary>
        private sealed class Peer
        {
            internal bool Greeted, Answered, ReportedSilent;
            internal double GreetedAt;
            internal int Retries;
        }

        /// <summary>
        /// One queued message sent in chunks: Offset counts body bytes already sent, and Stamp is
        /// the world when it was queued.
        /// </summary>
        private sealed class Bulk
        {
            internal NetChannel.Route Route;
            internal ulong To;
            internal byte[] Head, Body;
            internal int Offset;
            internal NetWorld Stamp;
        }
    }
}
