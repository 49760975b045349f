/*
 * Carries named messages between clients over GTFO.API's NetworkAPI: fixed-size unmanaged values
 * and byte arrays are registered and sent as events, lossy ones on the non-critical channel. A
 * target of 0 broadcasts, and any other target is looked up as a session player. A send whose
 * target is not found is dropped with no error, and only sends that go out are counted through
 * Net.CountSent.
 */
using System;
using SNetwork;

namespace ForgeCore;

/// <summary>
/// Moves the bytes between clients, and nothing about the game. </summary>
internal sealed class GtfoTransport : INetTransport
{
    /// <summary>
    /// Lossy messages go on the game's non-critical channel; all others on the order-critical one.
    /// </summary>
    private static SNet_ChannelType Channel(NetDelivery delivery) => delivery switch
    {
        NetDelivery.Lossy => SNet_ChannelType.GameNonCritical,
        _ => SNet_ChannelType.GameOrderCritical,
    };

    public void Register<T>(string name, Action<ulong, T> receive) where T : unmanaged =>
        GTFO.API.NetworkAPI.RegisterEvent(name, receive);

    public void RegisterBytes(string name, Action<ulong, byte[]> receive) =>
        GTFO.API.NetworkAPI.RegisterFreeSizedEvent(name, receive);

    public unsafe void Send<T>(string name, T message, ulong to, NetDelivery delivery) where T : unmanaged
    {
        // Zero means broadcast to every client, so a lookup of 0 never names one player.
        if (to == 0)
        {
            GTFO.API.NetworkAPI.InvokeEvent(name, message, Channel(delivery));
        }
        else if (SNet.TryGetPlayer(to, out var player) && player != null)
        {
            GTFO.API.NetworkAPI.InvokeEvent(name, message, player, Channel(delivery));
        }
        else return;

        // The count is T's unmanaged size, so a struct of two ints counts 8 bytes per send.
        Net.CountSent(sizeof(T), delivery);
    }

    public void SendBytes(string name, byte[] data, ulong to, NetDelivery delivery)
    {
        if (to == 0)
        {
            GTFO.API.NetworkAPI.InvokeFreeSizedEvent(name, data, Channel(delivery));
        }
        else if (SNet.TryGetPlayer(to, out var player) && player != null)
        {
            GTFO.API.NetworkAPI.InvokeFreeSizedEvent(name, data, player, Channel(delivery));
        }
        else return;

        Net.CountSent(data.Length, delivery);
    }

    /// <summary>
    /// Both properties fall back to 0 when there is no player; sending to that value broadcasts.
    /// </summary>
    public ulong Local => SNet.LocalPlayer?.Lookup ?? 0;
    public ulong Host => SNet.Master?.Lookup ?? 0;

    /// <summary>
    /// Fills into with the lookups of human players other than the local one and returns how many
    /// it wrote. It stops at into's capacity, so five others with a three-slot array return 3. It
    /// returns 0 when there is no session.
    /// </summary>
    public int Others(ulong[] into)
    {
        var session = SNet.SessionHub?.PlayersInSession;
        if (session == null)
        {
            return 0;
        }

        var local = Local;
        var n = 0;
        for (var i = 0; i < session.Count && n < into.Length; i++)
        {
            var player = session[i];
            if (player != null && !player.IsBot && player.Lookup != local)
            {
                into[n++] = player.Lookup;
            }
        }
        return n;
    }

    public bool IsHuman(ulong lookup) =>
        SNet.TryGetPlayer(lookup, out var player) && player != null && !player.IsBot;
}
