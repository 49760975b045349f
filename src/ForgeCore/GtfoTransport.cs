/*
 * Maps the transport interface onto GTFO.API's NetworkAPI: handlers are registered by event name,
 * and sends resolve the target lookup to an SNet player, pick a channel from the delivery mode,
 * then invoke the named event. Lossy delivery goes on the GameNotification channel, anything else
 * on GameOrderCritical. Local, host and session queries read SNet state directly.
 */
using SNetwork;
using UnityEngine;

namespace ForgeCore
{
    /// <summary>
    /// Network transport over GTFO's free-size network event API.
    /// </summary>
    internal sealed class GtfoTransport : INetTransport
    {
        public void Register(string name, System.Action<ulong, byte[]> receive) =>
            GTFO.API.NetworkAPI.RegisterFreeSizedEvent(name, receive);

        public void Send(string name, byte[] data, ulong to, NetDelivery delivery)
        {
            // A lookup with no matching player drops the message without sending.
            if (!SNet.TryGetPlayer(to, out var player) || player == null)
                return; // left the lobby mid-send

            GTFO.API.NetworkAPI.InvokeFreeSizedEvent(name, data, player,
                delivery == NetDelivery.Lossy ? SNet_ChannelType.GameNotification : SNet_ChannelType.GameOrderCritical);
        }

        public void Register<T>(string name, System.Action<ulong, T> receive) where T : unmanaged =>
            GTFO.API.NetworkAPI.RegisterEvent(name, receive);

        public void RegisterBytes(string name, System.Action<ulong, byte[]> receive) =>
            GTFO.API.NetworkAPI.RegisterFreeSizedEvent(name, receive);

        public unsafe void Send<T>(string name, T message, ulong to, NetDelivery delivery) where T : unmanaged
        {
            var channel = delivery == NetDelivery.Lossy ? SNet_ChannelType.GameNotification : SNet_ChannelType.GameOrderCritical;
            // Lookup 0 means broadcast: the event is invoked with no target player.
            if (to == 0)
            {
                GTFO.API.NetworkAPI.InvokeEvent(name, message, channel);
            }
            else if (SNet.TryGetPlayer(to, out var player) && player != null)
            {
                GTFO.API.NetworkAPI.InvokeEvent(name, message, player, channel);
            }
            else return;

            // Reached only after an actual send, since a missing player returns above, so dropped
            // messages are never counted; sizeof(T) is the unmanaged struct's size in bytes.
            Net.CountSent(sizeof(T), delivery);
        }

        public void SendBytes(string name, byte[] data, ulong to, NetDelivery delivery)
        {
            var channel = delivery == NetDelivery.Lossy ? SNet_ChannelType.GameNotification : SNet_ChannelType.GameOrderCritical;
            if (to == 0)
            {
                GTFO.API.NetworkAPI.InvokeFreeSizedEvent(name, data, channel);
            }
            else if (SNet.TryGetPlayer(to, out var player) && player != null)
            {
                GTFO.API.NetworkAPI.InvokeFreeSizedEvent(name, data, player, channel);
            }
            else return;

            Net.CountSent(data.Length, delivery);
        }

        /// <summary>
        /// Both yield 0 when SNet has no such player.
        /// </summary>
        public ulong Local => SNet.LocalPlayer?.Lookup ?? 0UL;
        public ulong Host => SNet.Master?.Lookup ?? 0UL;

        public int Others(ulong[] into)
        {
            var players = SNet.SessionHub?.PlayersInSession;
            if (players == null) return 0;

            ulong self = Local;
            int n = 0;
            // Stops once the caller's buffer is full, skipping nulls, bots and the local player;
            // e.g. a two-slot buffer and a session of self, a bot, A, B, C gives A, B and returns
            // 2.
            for (int i = 0; i < players.Count && n < into.Length; i++)
            {
                var p = players[i];
                if (p == null || p.IsBot || p.Lookup == self) continue;
                into[n++] = p.Lookup;
            }
            return n;
        }

        /// <summary>
        /// Unknown lookups and bots both give false.
        /// </summary>
        public bool IsHuman(ulong lookup) =>
            SNet.TryGetPlayer(lookup, out var p) && p != null && !p.IsBot;
    }
}
