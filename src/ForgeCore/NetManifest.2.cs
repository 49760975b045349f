using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeCore;

/// <summary>How this install's content list differs from a member's.</summary>
public sealed class ContentDifferences
{
    internal ContentDifferences(List<uint> onlyHere, List<uint> onlyThere, List<uint> mismatched)
    {
        OnlyHere = onlyHere;
        OnlyThere = onlyThere;
        Mismatched = mismatched;
    }

    /// <summary>Content ids only this install lists, sorted.</summary>
    public IReadOnlyList<uint> OnlyHere { get; }

    /// <summary>Content ids only the member lists, sorted.</summary>
    public IReadOnlyList<uint> OnlyThere { get; }

    /// <summary>Content ids both list with different values, sorted.</summary>
    public IReadOnlyList<uint> Mismatched { get; }

    /// <summary>Whether the two lists are the same.</summary>
    public bool None => OnlyHere.Count == 0 && OnlyThere.Count == 0 && Mismatched.Count == 0;
}

/// <summary>A content list each member exposes through a lobby value, compared against this install's own.</summary>
public sealed class NetManifest
{
    // Four bytes of id, eight of value.
    const int EntryBytes = 12;

    readonly NetLobbyValue _value;

    readonly ModLog _log;

    readonly string _modId;

    Dictionary<uint, ulong> _own = new();

    readonly Dictionary<ulong, Dictionary<uint, ulong>> _theirs = new();

    internal NetManifest(NetLobbyValue value, string modId, ModLog log)
    {
        _value = value;
        _modId = modId;
        _log = log;
        value.Changed += Received;
    }

    /// <summary>Raised for a member whose comparison may have changed.</summary>
    public event Action<ulong>? Changed;

    /// <summary>Sets and sends this install's content list.</summary>
    /// <exception cref="ArgumentException">An id is listed twice.</exception>
    public void Set(IEnumerable<(uint Id, ulong Hash)> entries)
    {
        var own = new Dictionary<uint, ulong>();
        foreach (var (id, hash) in entries)
        {
            if (!own.TryAdd(id, hash))
                throw new ArgumentException($"{_modId} lists content {id} twice.", nameof(entries));
        }

        // The old list is replaced only after every id proved unique, so a throw leaves the
        // previous list in place.
        _own = own;
        // Each entry is twelve bytes in id order, e.g. three entries make 36 bytes, so equal lists
        // always encode equally and Set resends nothing.
        var data = new byte[own.Count * EntryBytes];
        var at = 0;
        foreach (var entry in own.OrderBy(p => p.Key))
        {
            BitConverter.TryWriteBytes(data.AsSpan(at), entry.Key);
            BitConverter.TryWriteBytes(data.AsSpan(at + 4), entry.Value);
            at += EntryBytes;
        }

        _value.Set(data);
        // Keys are copied first because a handler may cause entries to be added or removed while
        // raising.
        foreach (var player in _theirs.Keys.ToList())
            Raise(player);
    }

    /// <summary>Whether a content list has been received from the member.</summary>
    public bool Known(ulong player) => _theirs.ContainsKey(player);

    /// <summary>How one content id compares between this install and the member.</summary>
    public ContentMatch Match(ulong player, uint id)
    {
        if (!_theirs.TryGetValue(player, out var theirs))
            return ContentMatch.Unknown;

        var here = _own.TryGetValue(id, out var ours);
        var there = theirs.TryGetValue(id, out var their);
        if (here & there)
            return ours != their ? ContentMatch.Mismatched : ContentMatch.Shared;
        // An id neither side lists reads as Unknown, the same as an unknown member.
        if (!here)
            return there ? ContentMatch.OnlyThere : ContentMatch.Unknown;
        return ContentMatch.OnlyHere;
    }

    /// <summary>Whether both sides list the content with the same value.</summary>
    public bool Usable(ulong player, uint id) => Match(player, id) == ContentMatch.Shared;

    /// <summary>Every difference from the member's list; null when none has been received.</summary>
    public ContentDifferences? Differences(ulong player)
    {
        if (!_theirs.TryGetValue(player, out var theirs))
            return null;

        var onlyHere = new List<uint>();
        var mismatched = new List<uint>();
        foreach (var entry in _own)
        {
            if (!theirs.TryGetValue(entry.Key, out var their))
                onlyHere.Add(entry.Key);
            else if (their != entry.Value)
                mismatched.Add(entry.Key);
        }

        // Ids only the member lists are found by a second pass over their list.
        var onlyThere = theirs.Keys.Where(id => !_own.ContainsKey(id)).ToList();
        onlyHere.Sort();
        onlyThere.Sort();
        mismatched.Sort();
        return new ContentDifferences(onlyHere, onlyThere, mismatched);
    }

    void Received(ulong player)
    {
        if (!_value.TryGet(player, out var data))
        {
            // A withdrawn or forgotten value drops the comparison; Raise fires only if one was
            // held.
            if (_theirs.Remove(player))
                Raise(player);
            return;
        }

        var parsed = Parse(data);
        if (parsed is null)
        {
            Net.Drop(Net.DropManifestMalformed);
            _log.ErrorOnce(Net.DropManifestMalformed, $"Player {player} sent a malformed {_modId} content list ({data.Length} bytes); it was ignored.");
            // A malformed list is treated as no list at all, so Known turns false rather than
            // keeping a stale one.
            if (_theirs.Remove(player))
                Raise(player);
            return;
        }

        _theirs[player] = parsed;
        Raise(player);
    }

    static Dictionary<uint, ulong>? Parse(byte[] data)
    {
        // A length not a multiple of twelve, e.g. 25 bytes, cannot be whole entries.
        if (data.Length % EntryBytes != 0)
            return null;

        var parsed = new Dictionary<uint, ulong>(data.Length / EntryBytes);
        for (var at = 0; at < data.Length; at += EntryBytes)
        {
            // A repeated id rejects the whole list, as Set refuses one locally.
            if (!parsed.TryAdd(BitConverter.ToUInt32(data, at), BitConverter.ToUInt64(data, at + 4)))
                return null;
        }

        return parsed;
    }

    void Raise(ulong player)
    {
        try { Changed?.Invoke(player); }
        catch (Exception ex) { _log.ErrorOnce("core-content-list-handler-failed", $"A {_modId} content list handler failed: {ex}"); }
    }
}
