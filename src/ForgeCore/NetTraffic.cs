namespace ForgeCore;

/// <summary>Cumulative counts of what has been sent through the channels.</summary>
/// <param name="Messages">Every message sent.</param>
/// <param name="Bytes">The bytes of every message sent.</param>
/// <param name="LossyMessages">Messages sent with lossy delivery.</param>
/// <param name="LossyBytes">The bytes of messages sent with lossy delivery.</param>
public readonly record struct NetTraffic(long Messages, long Bytes, long LossyMessages, long LossyBytes);
