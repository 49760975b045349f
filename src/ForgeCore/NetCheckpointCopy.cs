using System;

namespace ForgeCore;

// ─────────────────── A copy of something the host has found ───────────────
//
// The host publishes a copy, and everyone else receives it. The host sends
// it when it publishes, and again to each player that syncs, so that whoever
// joins mid-world gets the last copy too.
//
// The copy is the mod's to make, and its timing is the mod's to keep:
// nothing is sent until the host publishes.
public sealed class NetCheckpointCopy : NetChannel.IPart
{
    private readonly NetChannel _channel;
    private readonly NetChannel.Route _route;

    internal NetCheckpointCopy(NetChannel channel, string name, int version, int maxBytes)
    {
        _channel = channel;
        _route = channel.Claim(name, NetDelivery.Reliable, NetScope.World, true,
            maxBytes, "copy:" + NetFormat.Bytes(version), Receive, this);
        channel.Add(this);
    }

    // The last copy published or received; null when there is none.
    public byte[] Value { get; private set; }

    public event Action Changed;

    // What the copy is now, replacing the last and telling the rest.
    public void Publish(byte[] data)
    {
        if (!_channel.IsHost)
            throw new InvalidOperationException("Only the host publishes " + _channel.ModId + "'s checkpoint copy.");
        // Cloned, so changes the caller later makes to its array do not reach Value or later sync
        // sends.
        Value = (byte[])data.Clone();
        _channel.Send(_route, Value, 0);
    }

    private void Receive(ulong sender, byte[] data, int at)
    {
        // A copy from anyone but the host is dropped and leaves Value unchanged.
        if (!_channel.FromHost(sender))
        {
            if (Net.FirstDrop(_channel.ModId, "net-not-host"))
                Net.NoteDrop(_channel.ModId, "net-not-host", "a checkpoint copy from player " + sender + ", who is not the host");
            return;
        }
        // The wire's buffer is kept whole when the copy starts at its
        // beginning.
        Value = at == 0 ? data : data.AsSpan(at).ToArray();
        Changed?.Invoke();
    }

    void NetChannel.IPart.EndSession() => Value = null;
    void NetChannel.IPart.Forget(ulong player) { }

    void NetChannel.IPart.OnWorld(NetWorld old, NetWorld next)
    {
        // The same world keeps its copy.
        if (next.Number == old.Number) return;
        // A new world for any reason other than a host change clears the copy.
        if (next.Reason != NetWorldReason.Host)
        {
            Value = null;
            return;
        }
        // A host keeps its own copy and sends it again.
        if (_channel.IsHost && Value != null)
            _channel.Send(_route, Value, 0);
    }

    void NetChannel.IPart.Sync(ulong player)
    {
        // Only the host answers a sync, so a player joining mid-world gets the last published
        // copy.
        if (_channel.IsHost && Value != null) _channel.Send(_route, Value, player);
    }

    void NetChannel.IPart.Tick() { }
}
