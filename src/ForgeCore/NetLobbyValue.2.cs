using System;
using System.Collections.Generic;

namespace ForgeCore;

/// <summary>One small value each member exposes to the lobby.</summary>
public sealed class NetLobbyValue
{
    readonly NetChannel _channel;

    readonly ModLog _log;

    readonly Dictionary<ulong, (byte[] Data, int Version)> _values = new();

    // Scratch for ForgetAll, kept as a field so that it is reused.
    readonly List<ulong> _forgotten = new(4);

    int _nextVersion;

    internal NetLobbyValue(NetChannel channel, string name, ModLog log)
    {
        _channel = channel;
        Name = name;
        _log = log;
    }

    /// <summary>The name this member is sent under.</summary>
    public string Name { get; }

    /// <summary>What this member exposes; null until <see cref="Set"/> has been called with a value.</summary>
    public byte[]? Local { get; private set; }

    /// <summary>0 while no value is set, otherwise the version the value was set under.</summary>
    public int LocalVersion { get; private set; }

    /// <summary>
    /// Raised for a member whose received value has changed: they set it, withdrew it, or it was forgotten.
    /// The value is already in place when it is raised.
    /// </summary>
    public event Action<ulong>? Changed;

    /// <summary>What this member exposes to the lobby; null withdraws it.</summary>
    /// <remarks>Setting the value that is already in place changes nothing.</remarks>
    public void Set(byte[]? value)
    {
        // Null matches only null, and a value matches only when its bytes are equal, so an
        // unchanged set neither bumps the version nor resends.
        if (value is null ? Local is null : Local is not null && value.AsSpan().SequenceEqual(Local))
            return;
        // The caller's array is copied, so changing it afterwards cannot alter what is exposed or
        // later compared.
        Local = value is null ? null : (byte[]) value.Clone();
        // One counter serves local and received versions, so every version handed out is distinct
        // and rises, and a withdrawal reads as 0.
        LocalVersion = Local is null ? 0 : ++_nextVersion;
        _channel.SendLobby(this, 0);
    }

    /// <summary>The value a member has exposed, with whether one was received from them.</summary>
    /// <param name="player">Steam ID64, as for <see cref="NetChannel.ForEachMember"/>.</param>
    public bool TryGet(ulong player, out byte[] value)
    {
        if (_values.TryGetValue(player, out var received))
        {
            value = received.Data;
            return true;
        }

        value = Array.Empty<byte>();
        return false;
    }

    /// <summary>The version under which the member's value was last received; 0 when none is held.</summary>
    public int VersionOf(ulong player) => _values.TryGetValue(player, out var received) ? received.Version : 0;

    // What is sent for this member, byte zero being the flag: set or withdrawn.
    internal byte[] Framed()
    {
        if (Local is null)
            return new byte[1];
        var framed = new byte[Local.Length + 1];
        framed[0] = 1;
        Local.CopyTo(framed, 1);
        return framed;
    }

    // A member's announcement: set theirs, or withdraw it if they withdrew.
    internal void Receive(ulong sender, byte[] framed)
    {
        // Sender 0 is never a member and is ignored without counting a drop.
        if (sender == 0)
            return;

        if (!_channel.IsMember(sender))
        {
            _channel.NoteUnlisted(sender);
            return;
        }

        // Only flag 0 or 1 is accepted; a withdrawal must be the flag byte alone, so [0] withdraws
        // while [0, 5] is refused.
        if (framed is null || framed.Length == 0 || framed[0] > 1 || (framed[0] == 0 ? framed.Length != 1 : false))
        {
            Net.Drop(Net.DropLobbyMalformed);
            _log.ErrorOnce(Net.DropLobbyMalformed, $"A malformed {_channel.ModId} lobby value '{Name}' from player {sender} was ignored.");
            return;
        }

        if (framed[0] == 0)
        {
            Forget(sender);
            return;
        }

        var data = framed.AsSpan(1);
        // An identical resend keeps its version and raises nothing, so handlers fire only on real
        // change.
        if (_values.TryGetValue(sender, out var had) && data.SequenceEqual(had.Data))
            return;
        // The payload after the flag is copied, so the framed buffer is not held.
        _values[sender] = (data.ToArray(), ++_nextVersion);
        Raise(sender);
    }

    // One member's value is no longer held.
    internal void Forget(ulong player)
    {
        if (_values.Remove(player))
            Raise(player);
    }

    // Every member's value is dropped at once.
    internal void ForgetAll()
    {
        if (_values.Count == 0)
            return;

        // Keys are copied out before clearing, so a handler reading TryGet already sees every
        // value gone.
        _forgotten.AddRange(_values.Keys);
        _values.Clear();
        foreach (var player in _forgotten)
            Raise(player);
        _forgotten.Clear();
    }

    void Raise(ulong player)
    {
        // A throwing handler is logged once and does not stop the caller's remaining work.
        try { Changed?.Invoke(player); }
        catch (Exception ex) { _log.ErrorOnce("core-lobby-value-handler-failed", $"A {_channel.ModId} lobby value '{Name}' handler failed: {ex}"); }
    }
}
