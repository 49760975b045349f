using System;

namespace ForgeCore;

/// <summary>
///     A table of rows, kept identical on every player. Only the host writes it.
///     A new world that the host did not bring about empties the table. A player who misses a change
///     asks the host for the whole table again.
/// </summary>
public sealed class NetByteTable<TKey> : NetChannel.IPart where TKey : unmanaged, IEquatable<TKey>
{
    private const byte Delta = 0;
    private const byte Snapshot = 1;
    private const byte Resync = 2;
    /// <summary>
    /// Size of TKey as laid out in memory; every key travels as exactly this many bytes.
    /// </summary>
    private static readonly int KeyBytes = System.Runtime.CompilerServices.Unsafe.SizeOf<TKey>();
    private const double AskSeconds = 2;
    private readonly NetChannel _channel;
    private readonly NetChannel.Route _route;
    private readonly int _rowBytes;
    private uint _revision;
    private bool _inStep;
    private double _askedAt;
    private readonly System.Collections.Generic.Dictionary<TKey, byte[]> _rows = new();
    private readonly System.Collections.Generic.HashSet<TKey> _dirty = new();
    private readonly System.Collections.Generic.HashSet<ulong> _owed = new();
    private readonly System.Collections.Generic.List<TKey> _keys = new();
    private readonly System.Collections.Generic.List<TKey> _sending = new();

    internal NetByteTable(NetChannel channel, string name, int rowBytes, int maxBytes, string rowLayout)
    {
        _channel = channel;
        _rowBytes = rowBytes;
        // The layout string joins key and row layouts, so a change to either type changes the
        // connection's fingerprint.
        _route = channel.Claim(name, NetDelivery.Reliable, NetScope.Checkpoint, true, maxBytes,
            $"table:{NetFormat.LayoutOf<TKey>()}{rowLayout}", Receive, this);
        channel.Add(this);
    }

    /// <summary>
    ///     One row of the host's table, on every player, after it is already the new value here.
    ///     The row is null when the row went away. Every player fires this, the host included, so a
    ///     view kept in step from it is identical everywhere.
    /// </summary>
    public event Action<TKey, byte[]> Changed;

    public System.Collections.Generic.IReadOnlyDictionary<TKey, byte[]> Rows => _rows;

    public bool TryGet(TKey key, out byte[] row) => _rows.TryGetValue(key, out row);

    public void Set(TKey key, System.ReadOnlySpan<byte> row)
    {
        RequireHost();
        if (_rowBytes >= 0 && row.Length != _rowBytes)
            throw new ArgumentException(
                $"A row of {_channel.ModId}'s table {_route.Name} is {_rowBytes} bytes, not {row.Length}.", nameof(row));
        // An unchanged row is neither marked dirty nor raised, so writing the same bytes every
        // tick sends nothing.
        if (_rows.TryGetValue(key, out byte[] existing) && row.SequenceEqual(existing)) return;
        byte[] stored;
        // Reusing the held array means an array handed to an earlier Changed handler now holds
        // these bytes.
        if (existing is not null && existing.Length == row.Length)
        {
            row.CopyTo(existing);
            stored = existing;
        }
        else stored = row.ToArray();

        _rows[key] = stored;
        _dirty.Add(key);
        Raise(key, stored);
    }

    /// <summary>
    ///     Replaces a row's bytes in place, without a revision going out or anyone hearing of it. This
    ///     is for a value which changes every frame — where each player's copy is worked out from the
    ///     same starting bytes by the same rule, so writing it would spend a send a tick for nothing.
    ///     Everything else uses <see cref="Set" />. False when there is no such row.
    /// </summary>
    public bool Refresh(TKey key, System.ReadOnlySpan<byte> row)
    {
        RequireHost();
        if (_rowBytes >= 0 && row.Length != _rowBytes)
            throw new ArgumentException(
                $"A row of {_channel.ModId}'s table {_route.Name} is {_rowBytes} bytes, not {row.Length}.", nameof(row));
        // The row is neither marked dirty nor raised. A player who later receives a snapshot still
        // gets these bytes, because a snapshot encodes the current rows.
        if (!_rows.TryGetValue(key, out byte[] existing)) return false;
        if (existing.Length == row.Length) row.CopyTo(existing);
        else _rows[key] = row.ToArray();
        return true;
    }

    public bool Remove(TKey key)
    {
        RequireHost();
        if (!_rows.Remove(key)) return false;
        // A removed key stays dirty, so the next delta carries it with a zero flag and no row
        // bytes.
        _dirty.Add(key);
        Raise(key, null);
        return true;
    }

    public void Clear()
    {
        RequireHost();
        // Copies the keys first because Remove changes _rows while they are enumerated.
        foreach (TKey key in new System.Collections.Generic.List<TKey>(_rows.Keys)) Remove(key);
    }

    private void RequireHost()
    {
        if (!_channel.IsHost)
            throw new InvalidOperationException($"Only the host writes {_channel.ModId}'s table {_route.Name}.");
    }

    private void Raise(TKey key, byte[] row)
    {
        try
        {
            Changed?.Invoke(key, row);
        }
        catch (Exception e)
        {
            _channel.Logger.ErrorOnce("core-message-handler-failed", $"A {_channel.ModId} table handler failed: {e}");
        }
    }

    private byte[] Encode(byte kind, System.Collections.Generic.ICollection<TKey> source)
    {
        // _sending is reused so each tick allocates no new list. The keys are copied because
        // source may be _rows.Keys or _dirty, which change later.
        System.Collections.Generic.List<TKey> keys = _sending;
        keys.AddRange(source);
        int rows = keys.Count;
        bool withRows = kind == Delta;
        // Header is kind (1) + revision (4) + row count (4). Each row adds a presence flag in a
        // delta, the key, and a 4-byte length when row size varies. Example: 4-byte key, 8-byte
        // rows, delta of 2 present rows: 9 + 2*(1+4) + 2*8 = 35.
        int size = 9 + rows * ((withRows ? 1 : 0) + KeyBytes + (_rowBytes < 0 ? 4 : 0));
        for (int i = 0; i < rows; i++)
            if (_rows.TryGetValue(keys[i], out byte[] row)) size += row.Length;

        byte[] body = new byte[size];
        body[0] = kind;
        System.BitConverter.TryWriteBytes(body.AsSpan(1), _revision);
        System.BitConverter.TryWriteBytes(body.AsSpan(5), rows);
        int at = 9;
        for (int i = 0; i < rows; i++)
        {
            TKey key = keys[i];
            // A snapshot lists only held rows, so only a delta needs the flag.
            if (withRows) body[at++] = (byte)(_rows.ContainsKey(key) ? 1 : 0);
            System.Runtime.InteropServices.MemoryMarshal.Write<TKey>(body.AsSpan(at), ref key);
            at += KeyBytes;
            if (_rows.TryGetValue(key, out byte[] row))
            {
                if (_rowBytes < 0)
                {
                    System.BitConverter.TryWriteBytes(body.AsSpan(at), row.Length);
                    at += 4;
                }

                row.CopyTo(body.AsSpan(at));
                at += row.Length;
            }
        }

        keys.Clear();
        return body;
    }

    private bool Read(ref System.ReadOnlySpan<byte> body, bool delta, out TKey key, out byte[] row)
    {
        key = default;
        row = null;
        bool present = true;
        if (delta)
        {
            if (body.Length < 1) return false;
            // Only a flag of exactly 1 means present; any other value reads as a removal.
            present = body[0] == 1;
            body = body.Slice(1);
        }

        if (body.Length < KeyBytes) return false;
        key = System.Runtime.InteropServices.MemoryMarshal.Read<TKey>(body);
        body = body.Slice(KeyBytes);
        if (!present) return true;

        int length = _rowBytes;
        if (length < 0)
        {
            if (body.Length < 4) return false;
            length = System.BitConverter.ToInt32(body);
            body = body.Slice(4);
        }

        // A variable length comes from the sender, so a negative or overlong one fails the read
        // instead of slicing.
        if (length < 0 || body.Length < length) return false;
        row = body.Slice(0, length).ToArray();
        body = body.Slice(length);
        return true;
    }

    private void Receive(ulong sender, byte[] data, int at)
    {
        const int pre = 0;
        System.ReadOnlySpan<byte> body = System.MemoryExtensions.AsSpan(data, at);
        // A resync request is the single kind byte. It is checked before FromHost because requests
        // come from players, not the host.
        if (body.Length == 1 && body[0] == Resync)
        {
            if (_channel.IsHost) _owed.Add(sender);
            return;
        }

        if (!_channel.FromHost(sender))
        {
            if (Net.FirstDrop(_channel.ModId, "net-not-host"))
                Net.NoteDrop(_channel.ModId, "net-not-host",
                    $"table '{_route.Name}' rows from player {sender}, who is not the host");
            return;
        }

        // Rejects any kind above Snapshot, including a Resync byte in a longer body.
        if (body.Length < pre + 9 || body[pre] > Snapshot)
        {
            _channel.Malformed(_route, sender, data.Length);
            return;
        }

        uint revision = System.BitConverter.ToUInt32(body.Slice(pre + 1));
        int rows = System.BitConverter.ToInt32(body.Slice(pre + 5));
        body = body.Slice(pre + 9);
        if (rows < 0)
        {
            _channel.Malformed(_route, sender, data.Length);
            return;
        }

        if (data[at] == Snapshot)
        {
            // The whole snapshot is parsed before _rows is touched, so a malformed one leaves the
            // table as it was.
            var present = new System.Collections.Generic.Dictionary<TKey, byte[]>();
            for (int i = 0; i < rows; i++)
            {
                if (!Read(ref body, false, out TKey key, out byte[] row))
                {
                    _channel.Malformed(_route, sender, data.Length);
                    return;
                }

                present[key] = row;
            }

            if (body.Length != 0)
            {
                _channel.Malformed(_route, sender, data.Length);
                return;
            }

            // Removals are collected first because _rows cannot change while its keys are
            // enumerated.
            foreach (TKey key in _rows.Keys)
                if (!present.ContainsKey(key)) _keys.Add(key);
            foreach (TKey key in _keys)
            {
                _rows.Remove(key);
                Raise(key, null);
            }

            _keys.Clear();

            _inStep = true;
            _revision = revision;
            // Only a row whose bytes changed, or which is new, is raised; a row that is already
            // held with the same bytes is left alone.
            foreach (System.Collections.Generic.KeyValuePair<TKey, byte[]> row in present)
                if (!_rows.TryGetValue(row.Key, out byte[] heldAlready) ||
                    !System.MemoryExtensions.AsSpan(row.Value).SequenceEqual(heldAlready))
                {
                    _rows[row.Key] = row.Value;
                    Raise(row.Key, row.Value);
                }

            return;
        }

        // An edit which does not follow the revision held here cannot be applied, and the whole
        // table is asked for again.
        if (!_inStep || revision != _revision + 1)
        {
            if (Net.FirstDrop(_channel.ModId, "net-table-gap"))
                Net.NoteDrop(_channel.ModId, "net-table-gap",
                    $"table '{_route.Name}' change {revision} does not follow the {_revision} this player holds; the whole table is asked for again");
            _inStep = false;
            _askedAt = double.NegativeInfinity;
            return;
        }

        // The revision advances before the rows are read. A bad row later on leaves earlier rows
        // applied, and clearing _inStep makes the snapshot asked for next set the whole table right.
        _revision = revision;
        for (int i = 0; i < rows; i++)
        {
            if (!Read(ref body, true, out TKey key, out byte[] row))
            {
                _channel.Malformed(_route, sender, data.Length);
                _inStep = false;
                _askedAt = double.NegativeInfinity;
                return;
            }

            if (row is null)
            {
                if (_rows.Remove(key)) Raise(key, null);
            }
            else
            {
                _rows[key] = row;
                Raise(key, row);
            }
        }
    }

    private void Empty()
    {
        _dirty.Clear();
        _revision = 0;
        // Rows are cleared before any handler runs, so each handler sees the table already empty.
        if (_rows.Count == 0) return;
        _keys.AddRange(_rows.Keys);
        _rows.Clear();
        foreach (TKey key in _keys) Raise(key, null);
        _keys.Clear();
    }

    void NetChannel.IPart.EndSession()
    {
        _owed.Clear();
        _inStep = false;
        Empty();
    }

    void NetChannel.IPart.Forget(ulong player) => _owed.Remove(player);

    void NetChannel.IPart.OnWorld(NetWorld old, NetWorld next)
    {
        // A world the host brought about keeps its rows, since the host's snapshot will replace
        // them anyway.
        if (next.Number != old.Number && next.Reason != NetWorldReason.Host) Empty();
        NetNode node = _channel.Node;
        _inStep = false;
        // Starting the clock now delays a player's first request by AskSeconds, while the host,
        // which owes every member a snapshot, sends it unasked.
        _askedAt = node.Now;
        _owed.Clear();
        if (node.IsHost)
            for (int i = 0; i < node.MemberCount; i++) _owed.Add(node.Member(i));
    }

    void NetChannel.IPart.Sync(ulong player)
    {
        if (_channel.IsHost) _owed.Add(player);
    }

    void NetChannel.IPart.Tick()
    {
        NetNode node = _channel.Node;
        if (!node.IsHost)
        {
            // A player asks at most once per AskSeconds (2 s), only inside a world (number not 0)
            // and only once a host peer is known.
            if (!_inStep && node.World.Number != 0 && node.Now - _askedAt >= AskSeconds && _channel.HostPeer != 0)
            {
                _askedAt = node.Now;
                _channel.Send(_route, new byte[] { Resync }, node.Host);
            }

            return;
        }

        if (_dirty.Count != 0)
        {
            // All edits made during one tick go out as one delta under one revision.
            _revision++;
            byte[] delta = Encode(Delta, _dirty);
            _dirty.Clear();
            // While no one is owed a snapshot the edits go to everyone, as a broadcast. A player
            // owed a snapshot gets the change inside that snapshot instead.
            if (_owed.Count == 0) _channel.SendOwned(_route, delta, 0);
            else
                for (int i = 0; i < node.MemberCount; i++)
                    if (!_owed.Contains(node.Member(i))) _channel.SendOwned(_route, delta, node.Member(i));
        }

        if (_owed.Count == 0) return;
        // Encoded after the delta, so the snapshot carries the bumped revision and the next delta
        // this player receives is exactly one more.
        byte[] snapshot = Encode(Snapshot, _rows.Keys);
        foreach (ulong player in _owed) _channel.SendOwned(_route, snapshot, player);
        _owed.Clear();
    }
}

/// <summary>
///     <see cref="NetByteTable{TKey}" /> for rows which are a value by themselves. The size
///     comes from the row type, so both ends of the session agree on it by having been built from
///     the same source; the connection's check of that schema is what would catch them not having been.
/// </summary>
public sealed class NetTable<TKey, TRow>
    where TKey : unmanaged, IEquatable<TKey>
    where TRow : unmanaged
{
    private readonly NetByteTable<TKey> _table;
    private readonly System.Collections.Generic.Dictionary<TKey, TRow> _rows = new();
    public event Action<TKey, TRow, bool> Changed;

    internal NetTable(NetChannel channel, string name)
    {
        _table = new NetByteTable<TKey>(channel, name,
            System.Runtime.CompilerServices.Unsafe.SizeOf<TRow>(), 1048576,
            NetFormat.LayoutOf<TRow>());
        _table.Changed += (key, bytes) =>
        {
            // A removed row reaches handlers as default with false, so a row of all-zero bytes is
            // still told apart by the flag.
            TRow row = bytes is null ? default : System.Runtime.InteropServices.MemoryMarshal.Read<TRow>(bytes);
            if (bytes is null) _rows.Remove(key);
            else _rows[key] = row;
            Changed?.Invoke(key, row, bytes is not null);
        };
    }

    public System.Collections.Generic.IReadOnlyDictionary<TKey, TRow> Rows => _rows;

    public bool TryGet(TKey key, out TRow row) => _rows.TryGetValue(key, out row);

    public void Set(TKey key, TRow row) => _table.Set(key,
        System.Runtime.InteropServices.MemoryMarshal.AsBytes(System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan(ref row, 1)));

    public bool Refresh(TKey key, TRow row)
    {
        if (!_table.Refresh(key, System.Runtime.InteropServices.MemoryMarshal.AsBytes(
                System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan(ref row, 1))))
            return false;
        // The byte table raises nothing for a refresh, so the typed copy is updated here directly.
        _rows[key] = row;
        return true;
    }

    public bool Remove(TKey key) => _table.Remove(key);

    public void Clear() => _table.Clear();
}

/// <summary>The world a session is in: its number, the checkpoint and why it began.</summary>
public readonly record struct NetWorld(uint Number, ushort Checkpoint, NetWorldReason Reason);

/// <summary>Counts of messages and bytes, reliable and lossy.</summary>
public readonly record struct NetTraffic(long Messages, long Bytes, long LossyMessages, long LossyBytes);
