using System;
using System.Collections.Generic;

namespace ForgeCore;

// ───────────────── Everyone's value of one claim ──────────────────────────
//
// Every peer keeps the value each of you last made known, by player number,
// readable by any code, with 'Changed' raised as it comes in. Whether anybody
// does anything with that value is a choice the mod makes.
//
// A value is framed with the world number and checkpoint it was sent under.
// One framed under a world this side does not accept yet is held, and
// applied once the world here accepts it.
public sealed class NetLobbyValue : NetChannel.IPart
{
    /// <summary>
    /// The head is a 4-byte world number, a 2-byte checkpoint and a 1-byte presence flag. A 10-byte
    /// value goes out as 17 bytes; a cleared value as exactly 7.
    /// </summary>
    private const int HeadBytes = 7;
    private const int Capacity = 65536;
    private const byte Nothing = 0;
    private const byte Some = 1;

    private readonly NetChannel _channel;
    private readonly NetScope _scope;
    private readonly NetChannel.Route _route;

    private readonly Dictionary<ulong, (byte[] Data, int Version, float At)> _values = new();
    private readonly Dictionary<ulong, (byte[] Data, float Arrived)> _waiting = new();
    private readonly List<ulong> _players = new(4);
    private int _nextVersion;
    // Whether a value of ours has gone out since the last reset, so that a
    // sync also sends the absence that replaces it.
    private bool _shown;

    // What a value is worth at the moment it is resent, on a sync or when
    // the host restates it. Unset, a value is resent the way it was last set.
    internal Func<byte[]> Fresh;

    internal NetLobbyValue(NetChannel channel, string name, NetScope scope, string layout)
    {
        _channel = channel;
        _scope = scope;
        Name = name;
        // The route itself lives for the whole session. The value's own scope is checked on
        // receipt through the world number and checkpoint in its head.
        _route = channel.Claim(name, NetDelivery.Reliable, NetScope.Session,
            true, Capacity + HeadBytes, "row:" + scope + ":" + layout, Receive, this);
        channel.Add(this);
    }

    public string Name { get; }
    public byte[]? Local { get; private set; }

    // Numbered anew each time a value is set here; 0 while none is set.
    public int LocalVersion { get; private set; }

    // Theirs changed, including going away. It is raised for each peer
    // whose value changed.
    public event Action<ulong> Changed;

    // ---------------------------------------------------------------------
    // Sets this side's value and sends it; an unchanged value sends nothing.
    public void Set(byte[]? value)
    {
        // Null matches null, and equal bytes match. In either case nothing is sent and
        // LocalVersion is unchanged.
        if (value == null ? Local == null : Local != null && value.AsSpan().SequenceEqual(Local)) return;
        // Cloned, so later changes to the caller's array do not alter Local.
        Keep(value == null ? null : (byte[])value.Clone());
    }

    // Takes the array as it is and sends it.
    internal void Keep(byte[] owned)
    {
        Local = owned;
        // Shares its counter with applied peer values, so every number on this side is distinct.
        LocalVersion = Local == null ? 0 : ++_nextVersion;
        Send(0, Local);
    }

    public bool TryGet(ulong player, out byte[] value)
    {
        if (_values.TryGetValue(player, out var held))
        {
            value = held.Data;
            return true;
        }
        // Never null, even when no value is held.
        value = [];
        return false;
    }

    // The number this side gave a player's value when it was applied; 0
    // when there is none.
    public int VersionOf(ulong player) => _values.TryGetValue(player, out var held) ? held.Version : 0;

    // When a player's value arrived here; 0 when there is none.
    internal float ArrivedAt(ulong player) => _values.TryGetValue(player, out var held) ? held.At : 0;

    private void Send(ulong to)
        => Send(to, Local == null ? null : Fresh != null ? Fresh() : Local);

    private void Send(ulong to, byte[]? value)
    {
        var world = _channel.Node.World;
        var data = new byte[HeadBytes + (value?.Length ?? 0)];
        // Current reads these back as a uint and a ushort, so the head layout must match those
        // sizes.
        BitConverter.TryWriteBytes(data.AsSpan(), world.Number);
        BitConverter.TryWriteBytes(data.AsSpan(4), world.Checkpoint);
        data[6] = value != null ? Some : Nothing;
        value?.CopyTo(data, HeadBytes);
        // Sending an absence leaves _shown as it was, so later syncs keep sending that absence.
        if (value != null) _shown = true;
        _channel.Send(_route, data, to);
    }

    // Framed with a world this side does not accept yet, a value is held
    // rather than applied, replacing whatever that player had held before.
    private void Receive(ulong sender, byte[] data, int at)
    {
        var span = data.AsSpan(at);
        // A flag above 1, or an absence that carries any bytes, is malformed.
        if (span.Length < HeadBytes || span[6] > Some || (span[6] == Nothing && span.Length != HeadBytes))
        {
            Net.Drop("net-lobby-malformed");
            _channel.Logger.ErrorOnce("net-lobby-malformed",
                "A malformed " + _channel.ModId + " value '" + Name + "' from player " + sender + " was ignored.");
            return;
        }
        var now = _channel.Node.Clock();
        if (!Current(span))
        {
            // Only the latest held value is kept for each player.
            _waiting[sender] = (span.ToArray(), now);
            return;
        }
        // A current value replaces anything held from that player.
        _waiting.Remove(sender);
        Apply(sender, span, now);
    }

    private bool Current(ReadOnlySpan<byte> framed)
        => _channel.Node.Accepts(_scope, BitConverter.ToUInt32(framed), BitConverter.ToUInt16(framed[4..]));

    private void Apply(ulong sender, ReadOnlySpan<byte> framed, float arrived)
    {
        if (framed[6] == Nothing)
        {
            Drop(sender);
            return;
        }
        var value = framed[HeadBytes..];
        // A restatement of what is already here changes no number.
        if (_values.TryGetValue(sender, out var held) && value.SequenceEqual(held.Data)) return;
        // Numbered from the same counter as LocalVersion.
        _values[sender] = (value.ToArray(), ++_nextVersion, arrived);
        Raise(sender);
    }

    private void Drop(ulong player)
    {
        if (_values.Remove(player)) Raise(player);
    }

    // Forgets every peer's value, raising for each.
    private void DropOthers()
    {
        if (_values.Count == 0) return;
        // Removed before raising, so each handler already sees that player's value as gone.
        _players.AddRange(_values.Keys);
        _values.Clear();
        foreach (var player in _players) Raise(player);
        _players.Clear();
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
            _channel.Logger.ErrorOnce("core-lobby-value-handler-failed",
                "A " + _channel.ModId + " value '" + Name + "' handler failed: " + error);
        }
    }

    // ---------------------- NetChannel.IPart surface ---------------------
    void NetChannel.IPart.EndSession()
    {
        _waiting.Clear();
        _shown = false;
        DropOthers();
    }

    void NetChannel.IPart.Forget(ulong player)
    {
        _waiting.Remove(player);
        Drop(player);
    }

    void NetChannel.IPart.OnWorld(NetWorld old, NetWorld next)
    {
        // Session scope never resets. World scope resets on a new world number. Any other scope
        // also resets when the checkpoint changes.
        if (_scope == NetScope.Session || next.Number == old.Number
            && (_scope == NetScope.World || next.Checkpoint == old.Checkpoint))
            return;
        // The peers' values belonged to the old world.
        DropOthers();
        // Cleared before the restatement below, which sets it again if a value goes out.
        _shown = false;
        if (next.Reason == NetWorldReason.Host)
        {
            // The host restates its own value at once.
            if (Local != null) Send(0);
        }
        else
        {
            // Elsewhere our own value ends with the world.
            Local = null;
            LocalVersion = 0;
        }

        // Held values that the new world accepts are applied now.
        if (_waiting.Count == 0) return;
        // Keys are copied because entries are removed inside the loop. Values the new world still
        // does not accept stay held.
        _players.AddRange(_waiting.Keys);
        foreach (var player in _players)
        {
            var (value, arrived) = _waiting[player];
            if (!Current(value)) continue;
            _waiting.Remove(player);
            Apply(player, value, arrived);
        }
        _players.Clear();
    }

    // Nothing is sent while no value is set and none has gone out since the
    // last reset.
    void NetChannel.IPart.Sync(ulong player)
    {
        // This also sends a joiner the absence that replaced a value we had shown earlier.
        if (Local != null || _shown) Send(player);
    }

    void NetChannel.IPart.Tick()
    {
    }
}
