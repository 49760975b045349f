namespace ForgeCore;

/// <summary>A byte message of one channel, of at most one piece, sent straight to the carrier.</summary>
public sealed class NetBytes
{
    private readonly NetChannel _channel;
    private readonly NetChannel.Route _route;

    internal NetBytes(NetChannel channel, NetChannel.Route route)
    {
        _channel = channel;
        _route = route;
    }

    /// <summary>Sends the bytes to every player whose channel matches this one.</summary>
    public void Broadcast(byte[] data) => _channel.Send(_route, data, 0);

    /// <summary>Sends the bytes to one player, if their channel matches this one.</summary>
    public void To(ulong player, byte[] data) => _channel.Send(_route, data, player);
}
