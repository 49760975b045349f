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
            // A player who cannot be resolved, or resolves to null, gets nothing, and no error is
            // raised.
            if (!SNet.TryGetPlayer(to, out var player) || player == null)
                return; // left the lobby mid-send

            // Only Lossy goes on the notification channel; every other delivery uses the
            // order-critical channel.
            GTFO.API.NetworkAPI.InvokeFreeSizedEvent(name, data, player,
                delivery == NetDelivery.Lossy ? SNet_ChannelType.GameNotification : SNet_ChannelType.GameOrderCritical);
        }

        /// <summary>
        /// Both lookups read 0 when there is no local player or master.
        /// </summary>
        public ulong Local => SNet.LocalPlayer?.Lookup ?? 0UL;
        public ulong Host => SNet.Master?.Lookup ?? 0UL;

        public int Others(ulong[] into)
        {
            var players = SNet.SessionHub?.PlayersInSession;
            if (players == null) return 0;

            ulong self = Local;
            int n = 0;
            // Stops when the buffer is full, so extra players are dropped; the return is the count
            // written.
            for (int i = 0; i < players.Count && n < into.Length; i++)
            {
                var p = players[i];
                // Null slots, bots and the local player never go into the buffer.
                if (p == null || p.IsBot || p.Lookup == self) continue;
                into[n++] = p.Lookup;
            }
            return n;
        }

        public bool IsHuman(ulong lookup) =>
            SNet.TryGetPlayer(lookup, out var p) && p != null && !p.IsBot;
    }
}
