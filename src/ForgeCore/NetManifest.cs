using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeCore;

// ──────────── NetManifest: what each player has, and who has what ────────
// One lobby value apiece holds the content ids and versions the player has.
public sealed class NetManifest
{
    /// <summary>
    /// Each entry is a 4-byte content id followed by an 8-byte version, so a list of 3 entries is
    /// published as 36 bytes.
    /// </summary>
    private const int EntryBytes = 12;

    private readonly NetLobbyValue _value;
    private readonly ModLog _log;
    private readonly string _modId;

    // Mine now. It is replaced by each Set, so that the comparison reads
    // the list as it was published rather than a mod's own data structure.
    private Dictionary<uint, ulong> _own = [];

    // Theirs, by player number. Kept until their value goes away.
    private readonly Dictionary<ulong, Dictionary<uint, ulong>> _theirs = [];

    internal NetManifest(NetLobbyValue value, string modId, ModLog log)
    {
        _value = value;
        _modId = modId;
        _log = log;
        value.Changed += Received;
    }

    // Theirs changed, including a fresh manifest, and them leaving.
    public event Action<ulong> Changed;

    // ------------------------------ Publish ------------------------------
    // Replaces this side's content list and publishes it. A content id that
    // is listed twice is refused.
    public void Set(IEnumerable<(uint Id, ulong Version)> entries)
    {
        // The whole list is checked before anything changes, so a repeated id throws with both the
        // published value and the comparison left as they were.
        var map = new Dictionary<uint, ulong>();
        foreach (var entry in entries)
        {
            if (!map.TryAdd(entry.Id, entry.Version))
                throw new ArgumentException(
                    _modId + " lists content " + entry.Id + " twice.", nameof(entries));
        }
        _own = map;

        // Sent in id order, so that the same set always gives the same bytes.
        var data = new byte[map.Count * EntryBytes];
        var at = 0;
        foreach (var pair in map.OrderBy(p => p.Key))
        {
            BitConverter.TryWriteBytes(data.AsSpan(at), pair.Key);
            BitConverter.TryWriteBytes(data.AsSpan(at + 4), pair.Value);
            at += EntryBytes;
        }
        _value.Set(data);

        // A change here can alter the comparison with every peer, even when
        // theirs does not, so the changed event runs for every known peer.
        foreach (var player in _theirs.Keys.ToList()) Raise(player);
    }

    // ------------------------------- Answer ------------------------------
    public bool Known(ulong player) => _theirs.ContainsKey(player);

    /// <summary>
    /// Unknown when this player's list is not known yet, or when neither side lists the id.
    /// </summary>
    public ContentMatch Match(ulong player, uint id)
    {
        if (!_theirs.TryGetValue(player, out var theirs))
            return ContentMatch.Unknown;

        var mine = _own.TryGetValue(id, out var my);
        var other = theirs.TryGetValue(id, out var their);
        if (mine && other)
            return my == their ? ContentMatch.Shared : ContentMatch.Mismatched;
        if (mine) return ContentMatch.OnlyHere;
        return other ? ContentMatch.OnlyThere : ContentMatch.Unknown;
    }

    // Usable only when both sides have the same version.
    public bool Usable(ulong player, uint id) => Match(player, id) == ContentMatch.Shared;

    /// <summary>
    /// Null while the player's list is not known. The three lists come back sorted by ascending id.
    /// </summary>
    public ContentDifferences Differences(ulong player)
    {
        if (!_theirs.TryGetValue(player, out var theirs))
            return null;

        var onlyHere = new List<uint>();
        var onlyThere = new List<uint>();
        var different = new List<uint>();
        foreach (var pair in _own)
        {
            if (!theirs.TryGetValue(pair.Key, out var their))
                onlyHere.Add(pair.Key);
            else if (their != pair.Value)
                different.Add(pair.Key);
        }
        foreach (var id in theirs.Keys)
            if (!_own.ContainsKey(id)) onlyThere.Add(id);

        onlyHere.Sort();
        onlyThere.Sort();
        different.Sort();
        return new ContentDifferences(onlyHere, onlyThere, different);
    }

    // Broken or wrong-size bytes count as a player who shares nothing.
    private void Received(ulong player)
    {
        if (!_value.TryGet(player, out var data))
        {
            // No value means the list was withdrawn or the player left. The event is raised only
            // if a list had been known.
            if (_theirs.Remove(player)) Raise(player);
            return;
        }

        var parsed = Parse(data);
        if (parsed == null)
        {
            Net.Drop("net-manifest-malformed");
            _log.ErrorOnce(
                "net-manifest-malformed",
                "Player " + player + " sent a malformed " + _modId +
                " content list (" + data.Length + " bytes); it was ignored.");
            if (_theirs.Remove(player)) Raise(player);
            return;
        }

        // The earlier list is replaced whole, not merged.
        _theirs[player] = parsed;
        Raise(player);
    }

    private static Dictionary<uint, ulong> Parse(byte[] data)
    {
        // A length that is not a multiple of 12, or a repeated id, rejects the whole list. Empty
        // data parses as an empty list: a known player who shares nothing.
        if (data.Length % EntryBytes != 0) return null;
        var map = new Dictionary<uint, ulong>(data.Length / EntryBytes);
        for (var at = 0; at < data.Length; at += EntryBytes)
        {
            var id = BitConverter.ToUInt32(data, at);
            var version = BitConverter.ToUInt64(data, at + 4);
            if (!map.TryAdd(id, version)) return null;
        }
        return map;
    }

    // A handler that throws must not take down the delivery pass, so its
    // failure is logged once under one key.
    private void Raise(ulong player)
    {
        try
        {
            Changed?.Invoke(player);
        }
        catch (Exception error)
        {
            _log.ErrorOnce("core-content-list-handler-failed",
                "A " + _modId + " content list handler failed: " + error);
        }
    }
}
