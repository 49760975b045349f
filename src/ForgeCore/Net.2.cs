using System;
using System.Collections.Generic;
using System.Threading;

namespace ForgeCore;

/// <summary>
/// ForgeCore's messages to other installs, over the game's own connections.
/// </summary>
/// <remarks>
/// A mod asks for a channel with <see cref="Open"/>; the matching channel exists wherever the other players
/// use the same mod, because the mod asks for it too.
/// </remarks>
public static class Net
{
    static readonly Dictionary<string, NetChannel> Channels = new(StringComparer.Ordinal);

    static NetChannel[] _all = Array.Empty<NetChannel>();

    static readonly ulong[] Roster = new ulong[8];

    // The session's membership is refreshed when the game says it has changed rather than polled. Opening a channel forces the refresh.
    static bool _sessionChanged = true;

    // Arrivals and departures the game reported, applied to the roster at the next refresh.
    static readonly ulong[] Added = new ulong[8];

    static readonly ulong[] Removed = new ulong[8];

    static int _rosterCount;

    // The host and local player the roster was taken against; the host is 0 while there is no session.
    static ulong _rosterHost, _rosterLocal;

    // How many entries of Added and Removed are held.
    static int _addedCount, _removedCount;

    // Cumulative counts of every send made through a channel.
    static long _sentMessages, _sentBytes, _lossyMessages, _lossyBytes;

    internal const string DropOversized = "net-body-oversized";
    internal const string DropControlOverflow = "net-control-overflow";
    internal const string DropReliableOverflow = "net-reliable-overflow";
    internal const string DropFormatsUnreadable = "net-formats-unreadable";
    internal const string DropLobbyMalformed = "net-lobby-malformed";
    internal const string DropStateSize = "net-state-size";
    internal const string DropStateInvalid = "net-state-invalid";
    internal const string DropPeerRefused = "net-peer-refused";

    /// <summary>A content list that could not be read: not a whole number of twelve-byte entries, or an id listed twice.</summary>
    internal const string DropManifestMalformed = "net-manifest-malformed";

    /// <summary>What carries the channels; set at startup.</summary>
    internal static INetTransport? Transport { get; set; }

    /// <summary>The clock the channels read.</summary>
    internal static Func<float> Clock { get; set; } = static () => 0f;

    /// <summary>Whether the game's world, and with it its connections, exists.</summary>
    internal static Func<bool> WorldProbe { get; set; } = static () => false;

    /// <summary>Whether the world exists - whether a message sent now would be delivered rather than lost.</summary>
    public static bool WorldReady => WorldProbe();

    /// <summary>Opens a channel for this mod.</summary>
    public static NetChannel Open(string modId, int capacity = 512) => Add(modId, capacity, inline: false);

    /// <summary>Opens a channel that is consumed on the thread that calls <see cref="NetChannel.Poll"/>.</summary>
    public static NetChannel OpenInline(string modId) => Add(modId, 512, inline: true);

    static NetChannel Add(string modId, int capacity, bool inline)
    {
        var transport = Transport
            ?? throw new InvalidOperationException("ForgeCore's network is not ready (GTFO-API missing?).");

        lock (Channels)
        {
            if (Channels.ContainsKey(modId))
                throw new InvalidOperationException($"{modId} already opened its channel.");

            var value = new NetChannel(transport, modId, capacity, inline);
            Channels.Add(modId, value);
            // A new array is built and swapped in, so Tick can iterate the old one without the
            // lock.
            var all = new NetChannel[_all.Length + 1];
            _all.CopyTo(all, 0);
            all[_all.Length] = value;
            _all = all;
            // A channel opened mid-session needs the roster, so the next Tick refreshes.
            _sessionChanged = true;
            return value;
        }
    }

    /// <summary>What this install's channels have sent since its process started.</summary>
    /// <remarks>Cumulative; reading it resets nothing.</remarks>
    public static NetTraffic Traffic =>
        new(Interlocked.Read(in _sentMessages), Interlocked.Read(in _sentBytes),
            Interlocked.Read(in _lossyMessages), Interlocked.Read(in _lossyBytes));

    internal static void CountSent(int bytes, NetDelivery delivery)
    {
        Interlocked.Increment(ref _sentMessages);
        Interlocked.Add(ref _sentBytes, bytes);
        if (delivery != NetDelivery.Lossy)
            return;
        Interlocked.Increment(ref _lossyMessages);
        Interlocked.Add(ref _lossyBytes, bytes);
    }

    static readonly Dictionary<string, long> Drops = new(StringComparer.Ordinal);

    /// <summary>Counts a message that was dropped, under a code that says why.</summary>
    public static void Drop(string code)
    {
        lock (Drops)
            Drops[code] = Drops.TryGetValue(code, out var had) ? had + 1 : 1;
    }

    /// <summary>What <paramref name="code"/> has counted this session, 0 when it never has.</summary>
    public static long Dropped(string code)
    {
        lock (Drops)
            return Drops.TryGetValue(code, out var had) ? had : 0;
    }

    internal static void NoteSession() => _sessionChanged = true;

    internal static void NotePlayerAdded(ulong player)
    {
        if (player == 0)
            return;

        // An arrival cancels a held departure of the same player, so only the latest change stays
        // held.
        Take(Removed, ref _removedCount, player);
        // Past eight held arrivals further ones are dropped; the change flag still forces a
        // refresh.
        if (Array.IndexOf(Added, player, 0, _addedCount) < 0 && _addedCount < Added.Length)
            Added[_addedCount++] = player;
        _sessionChanged = true;
    }

    internal static void NotePlayerRemoved(ulong player)
    {
        if (player == 0)
            return;

        Take(Added, ref _addedCount, player);
        if (Array.IndexOf(Removed, player, 0, _removedCount) < 0 && _removedCount < Removed.Length)
            Removed[_removedCount++] = player;
        _sessionChanged = true;
    }

    // Swap-removes a player from a list, when a change cancels one already held.
    static void Take(ulong[] list, ref int count, ulong player)
    {
        var at = Array.IndexOf(list, player, 0, count);
        if (at >= 0)
            list[at] = list[--count];
    }

    // Applies the held departures, then the held arrivals, to the roster the game just listed. A departure not in the roster and an arrival already in it are dropped; the rest stay held. Returns the new count.
    static int Apply(int count)
    {
        int rosterCount = count;
        // The index advances only when an entry is kept, since a swap-removal brings an unchecked
        // entry into place.
        for (var i = 0; i < _removedCount;)
        {
            var at = Array.IndexOf(Roster, Removed[i], 0, rosterCount);
            if (at < 0)
            {
                Removed[i] = Removed[--_removedCount];
                continue;
            }

            // Roster order is not kept; the last entry fills the gap.
            Roster[at] = Roster[--rosterCount];
            i++;
        }

        for (var i = 0; i < _addedCount;)
        {
            if (Array.IndexOf(Roster, Added[i], 0, rosterCount) >= 0)
            {
                Added[i] = Added[--_addedCount];
                continue;
            }

            // A held arrival that does not fit in the eight slots stays held and is tried at the
            // next refresh.
            if (rosterCount < Roster.Length)
                Roster[rosterCount++] = Added[i];
            i++;
        }

        return rosterCount;
    }

    internal static void Tick(double now)
    {
        var all = _all;
        if (all.Length == 0)
            return;
        var transport = Transport;
        if (transport is null)
            return;

        var refresh = _sessionChanged;
        if (refresh)
        {
            _sessionChanged = false;
            _rosterHost = transport.Host;
            _rosterLocal = transport.Local;
            // Without a host there is no session, so the roster and every held change are
            // discarded.
            if (_rosterHost == 0)
            {
                _rosterCount = 0;
                _addedCount = _removedCount = 0;
            }
            else
            {
                // Others fills Roster with the game's list and returns its count, to which held
                // changes are then applied.
                _rosterCount = Apply(transport.Others(Roster));
            }
        }

        foreach (var value in all)
        {
            // Each channel is isolated, so one failing mod does not stop the others ticking.
            try { value.Tick(now, refresh, _rosterHost, _rosterLocal, Roster, _rosterCount); }
            catch (Exception ex) { Log.For(value.ModId).ErrorOnce("core-handshake-failed", $"ForgeCore handshake of {value.ModId} failed: {ex}"); }
        }
    }
}
