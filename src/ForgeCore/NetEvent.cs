namespace ForgeCore;

/// <summary>A typed message of one channel, sent straight to the carrier.</summary>
public sealed class NetEvent<T> where T : unmanaged
{
    private readonly NetChannel _channel;
    private readonly NetChannel.Route _route;

    internal NetEvent(NetChannel channel, NetChannel.Route route)
    {
        _channel = channel;
        _route = route;
    }

    /// <summary>Sends the message to one player, or with 0 to every player, whose channel matches this one.</summary>
    public void To(ulong player, T message) => _channel.SendOwned(_route, NetBody.Of(in message), player);
}
