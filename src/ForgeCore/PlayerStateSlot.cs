using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ForgeCore;

/// <summary>One already-serialised value per sender. It is sent to players who join later and dropped when its sender's value is gone.</summary>
public sealed partial class PlayerStateSlot<T> where T : unmanaged
{
    /// <summary>
    /// Float and double field positions of T, read by Finite; a size of 4 is read as float, any
    /// other size as double.
    /// </summary>
    private static readonly (int Offset, int Size)[] FloatFields = FloatsOf();
    private readonly NetLobbyValue _row;
    private readonly NetNode _node;
    private readonly ModLog _log;
    private readonly Dictionary<ulong, (T Value, float Start)> _values = new();
    private T _own;
    private float _ownStart;

    internal PlayerStateSlot(NetLobbyValue row, NetNode node, ModLog log)
    {
        _row = row;
        _node = node;
        _log = log;
        // Frame reads the clock on every call, so a frame built later carries the value's age at
        // that moment, not at publish time.
        row.Fresh = Frame;
        row.Changed += Received;
    }

    /// <summary>A sender's value changed, or it was cleared (false).</summary>
    public event Action<ulong, bool>? Changed;

    public void Publish(T value, float start)
    {
        // Raw bytes are compared, so a NaN with identical bits counts as unchanged while 0 and -0
        // differ. After Clear the row's local value is null, so the same value is published again.
        if (_row.Local is not null && start == _ownStart
            && BytesOf(ref value).SequenceEqual(BytesOf(ref _own))) return;
        _own = value;
        _ownStart = start;
        _row.Keep(Frame());
    }

    private static ReadOnlySpan<byte> BytesOf(ref T value)
        => System.Runtime.InteropServices.MemoryMarshal.AsBytes(
            System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan(in value, 1));

    /// <summary>Remove this device's value from the match.</summary>
    public void Clear() => _row.Set(null);

    public bool TryGet(ulong player, out T value, out float start)
    {
        if (player == _node.Local)
        {
            value = _own;
            start = _ownStart;
            // After Clear, _own still holds the last value, but this reports false.
            return _row.Local is not null;
        }

        if (_values.TryGetValue(player, out var held))
        {
            (value, start) = held;
            return true;
        }

        value = default;
        start = 0;
        return false;
    }

    private byte[] Frame()
    {
        // A sender cannot measure the distance to another device's clock. They send how old the value is; every arrival rebuilds their moment from their own clock.
        var frame = new byte[4 + Unsafe.SizeOf<T>()];
        BitConverter.TryWriteBytes(frame.AsSpan(0), _node.Clock() - _ownStart);
        System.Runtime.InteropServices.MemoryMarshal.Write(frame.AsSpan(4), in _own);
        return frame;
    }

    private void Received(ulong sender)
    {
        if (!_row.TryGet(sender, out var bytes))
        {
            // The sender's value is gone: drop what was held for it.
            if (_values.Remove(sender))
                Changed?.Invoke(sender, false);
            return;
        }

        // The frame is a 4-byte age followed by the raw T. Any other length means the sender's T
        // has another layout.
        if (bytes.Length != 4 + Unsafe.SizeOf<T>())
        {
            Net.Drop("net-state-size");
            _log.ErrorOnce("net-state-size", $"A player state of {_log.ModId} came with {bytes.Length} bytes; it was dropped.");
            return;
        }

        var age = BitConverter.ToSingle(bytes, 0);
        var value = System.Runtime.InteropServices.MemoryMarshal.Read<T>(bytes.AsSpan(4));
        // A negative age would place the start after arrival.
        if (!float.IsFinite(age) || age < 0 || !Finite(value))
        {
            Net.Drop("net-state-invalid");
            _log.ErrorOnce("net-state-invalid", $"A player state of {_log.ModId} carried an impossible time or number; it was dropped.");
            return;
        }

        // Example: arrival at 10.0 on this clock with age 0.25 gives a start of 9.75.
        _values[sender] = (value, _row.ArrivedAt(sender) - age);
        Changed?.Invoke(sender, true);
    }

    /// <summary>
    /// Where T keeps its float and double fields, nested structs and fixed buffers included: each
    /// field's offset is found by writing an all-ones value into it and seeing which bytes change.
    /// </summary>
    private static (int Offset, int Size)[] FloatsOf()
    {
        var found = new List<(int Offset, int Size)>();
        Walk(typeof(T), new List<FieldInfo>(), found);
        return found.ToArray();
    }

    private static void Walk(Type type, List<FieldInfo> path, List<(int Offset, int Size)> found)
    {
        if (type.IsPrimitive || type.IsEnum || type.IsPointer) return;
        foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            path.Add(field);
            var buffer = field.GetCustomAttribute<FixedBufferAttribute>();
            var element = buffer?.ElementType ?? field.FieldType;
            if (element == typeof(float) || element == typeof(double))
            {
                var size = element == typeof(float) ? 4 : 8;
                if (buffer != null) path.Add(field.FieldType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)[0]);
                var offset = OffsetOf(path, size == 4 ? (object)BitConverter.Int32BitsToSingle(-1) : BitConverter.Int64BitsToDouble(-1));
                for (var i = 0; i < (buffer?.Length ?? 1); i++) found.Add((offset + i * size, size));
                if (buffer != null) path.RemoveAt(path.Count - 1);
            }
            else if (buffer == null && field.FieldType.IsValueType) Walk(field.FieldType, path, found);
            path.RemoveAt(path.Count - 1);
        }
    }

    private static int OffsetOf(List<FieldInfo> path, object ones)
    {
        // Boxed copies down the path; the innermost takes the value, and each is written back into
        // the one that holds it.
        var boxes = new object[path.Count + 1];
        boxes[0] = default(T);
        for (var i = 0; i < path.Count - 1; i++) boxes[i + 1] = path[i].GetValue(boxes[i]);
        path[^1].SetValue(boxes[path.Count - 1], ones);
        for (var i = path.Count - 2; i >= 0; i--) path[i].SetValue(boxes[i], boxes[i + 1]);
        var bytes = BytesOf(ref Unsafe.Unbox<T>(boxes[0]));
        return bytes.IndexOf((byte)0xFF);
    }

    /// <summary>Whether every float and double field of the value holds a finite number.</summary>
    private static bool Finite(T value)
    {
        var bytes = BytesOf(ref value);
        foreach (var (offset, size) in FloatFields)
            if (size == 4 ? !float.IsFinite(BitConverter.ToSingle(bytes.Slice(offset))) : !double.IsFinite(BitConverter.ToDouble(bytes.Slice(offset))))
                return false;
        return true;
    }
}
