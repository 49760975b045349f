// Stand-in for the game-API library's NetworkAPI (GTFO.API), written from ForgeCore's callers. One process,
// no server: a send is recorded in the outbox of the install that made it, and a test hands a message in as if
// from another player by calling the receiver registered under the event's name (Install.Receive).
using System.Runtime.InteropServices;
using SNetwork;

namespace GTFO.API;

/// <summary>Named network events: free-sized byte payloads and fixed-size typed ones.</summary>
public static class NetworkAPI
{
    /// <summary>
    /// The install whose registry and outbox the calls below use. A test that runs two installs in one
    /// process gives each its own and switches between them.
    /// </summary>
    public static Install Current { get; set; } = new();

    public static void RegisterFreeSizedEvent(string eventName, Action<ulong, byte[]> onReceive) =>
        Current.Receivers.Add(eventName, onReceive);

    public static void InvokeFreeSizedEvent(string eventName, byte[] payload, SNet_Player target, SNet_ChannelType channelType) =>
        Current.Outbox.Add(new Sent(eventName, (byte[])payload.Clone(), target?.Lookup ?? 0, channelType));

    /// <summary>To everyone in the session: the outbox records 0 as the target.</summary>
    public static void InvokeFreeSizedEvent(string eventName, byte[] payload, SNet_ChannelType channelType) =>
        Current.Outbox.Add(new Sent(eventName, (byte[])payload.Clone(), 0, channelType));

    public static void RegisterEvent<T>(string eventName, Action<ulong, T> onReceive) where T : unmanaged =>
        Current.Receivers.Add(eventName, (sender, payload) => onReceive(sender, MemoryMarshal.Read<T>(payload)));

    public static void InvokeEvent<T>(string eventName, T payload, SNet_Player target, SNet_ChannelType channelType) where T : unmanaged =>
        Current.Outbox.Add(new Sent(eventName, BytesOf(payload), target?.Lookup ?? 0, channelType));

    public static void InvokeEvent<T>(string eventName, T payload, SNet_ChannelType channelType) where T : unmanaged =>
        Current.Outbox.Add(new Sent(eventName, BytesOf(payload), 0, channelType));

    private static byte[] BytesOf<T>(T payload) where T : unmanaged =>
        MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref payload, 1)).ToArray();

    /// <summary>One message sent: the event's name, its bytes, the target's lookup (0 for everyone) and the channel.</summary>
    public readonly record struct Sent(string EventName, byte[] Payload, ulong To, SNet_ChannelType Channel);

    /// <summary>One install's receivers, by event name, and what it has sent.</summary>
    public sealed class Install
    {
        public readonly Dictionary<string, Action<ulong, byte[]>> Receivers = new(StringComparer.Ordinal);
        public readonly List<Sent> Outbox = new();

        /// <summary>Hands in a message as if from that player; false when nothing is registered under the name.</summary>
        public bool Receive(string eventName, ulong sender, byte[] payload)
        {
            if (!Receivers.TryGetValue(eventName, out var receive)) return false;
            receive(sender, payload);
            return true;
        }
    }
}
