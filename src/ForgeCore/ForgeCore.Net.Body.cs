using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace ForgeCore;

/// <summary>
///     Reads one of the callback messages a connection is handed with the bytes the sender put in
///     it, checking the size rather than assuming it.
///     <para>
///         The transfer partner reads whatever was announced - a message of one layout after the other
///         reaches the wrong code. The announced schema has to match and the one reading has to check, so
///         both come this way.
///     </para>
/// </summary>
public static class NetBody
{
    /// <summary>The bytes of a message, laid out as they are in memory.</summary>
    public static byte[] Of<T>(in T value) where T : unmanaged
    {
        // The bytes are in this machine's byte order and include any padding between fields.
        byte[] body = new byte[System.Runtime.CompilerServices.Unsafe.SizeOf<T>()];
        System.Runtime.InteropServices.MemoryMarshal.Write(body, ref System.Runtime.CompilerServices.Unsafe.AsRef(in value));
        return body;
    }

    /// <summary>
    ///     The message in the bytes a connection received, laid out as <typeparamref name="T" /> is in
    ///     memory. False when the size is not that of <typeparamref name="T" /> - nothing has been read,
    ///     because a relay or a tampering sender needs no announced size to cause.
    /// </summary>
    public static bool TryRead<T>(ReadOnlySpan<byte> data, out T value) where T : unmanaged
    {
        // Only an exact size match is read; a longer body is refused as well as a shorter one.
        if (data.Length != System.Runtime.CompilerServices.Unsafe.SizeOf<T>())
        {
            value = default;
            return false;
        }

        value = System.Runtime.InteropServices.MemoryMarshal.Read<T>(data);
        return true;
    }
}

/// <summary>
///     What one kind of message — or one table — is as it is laid out in memory: its name, how it
///     travels, and a 64-bit fingerprint of its layout. The lists are exchanged when two players
///     connect; folding the result into the connection's fingerprint refuses a connection between
///     players whose mods do not match, rather than letting either read the other's bytes as its
///     own. A table writes each of its rows with the same method as one message, so the one
///     fingerprint covers both.
/// </summary>
internal static class NetFormat
{
    /// <summary>
    ///     The layout a byte buffer is announced under: no structure, one number of the encoding
    ///     it is in. Meeting the requirement this way rather than refusing it keeps a pair of
    ///     transfer partners able to be told apart from one of them not having been built for byte transfer.
    /// </summary>
    internal static string Bytes(int version) => $"bytes#v{version.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

    internal readonly struct Entry
    {
        internal readonly string Name;
        internal readonly NetDelivery Delivery;
        internal readonly ulong Layout;

        internal Entry(string name, NetDelivery delivery, ulong layout)
        {
            Name = name;
            Delivery = delivery;
            Layout = layout;
        }
    }

    /// <summary>
    ///     The layout of one type, as a string two ends of the link can compare without sharing a
    ///     compiler: each field's name and type, recursively, and where the type was laid out by
    ///     hand, its offset too.  Not <c>T.ToString()</c> — a type which changes no name ships no
    ///     version, so it says nothing about being different.
    /// </summary>
    internal static string LayoutOf<T>() where T : unmanaged
    {
        var text = new StringBuilder();
        Describe(typeof(T), text);
        // Appending the size makes padding or packing changes show even when no field name or type
        // changes.
        return text.Append('#').Append(System.Runtime.CompilerServices.Unsafe.SizeOf<T>()).ToString();
    }

    private static void Describe(Type type, StringBuilder text)
    {
        if (type.IsEnum)
        {
            // Only the underlying type is described, so renaming or adding enum members does not
            // change the layout.
            text.Append("enum:").Append(Enum.GetUnderlyingType(type).Name);
            return;
        }

        // A primitive's name is what the type says; anything else goes through its fields.
        if (type.IsPrimitive)
        {
            text.Append(type.Name);
            return;
        }

        text.Append('{');
        bool first = true;
        // Sorted by metadata token because reflection gives no promised field order; the token
        // follows declaration order.
        foreach (System.Reflection.FieldInfo field in System.Linq.Enumerable.OrderBy(
            type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance),
            f => f.MetadataToken))
        {
            if (!first) text.Append(',');
            first = false;
            text.Append(field.Name);
            // A field of an explicit layout without the attribute is written as offset 0.
            if (type.IsExplicitLayout) text.Append('@').Append(field.GetCustomAttribute<System.Runtime.InteropServices.FieldOffsetAttribute>()?.Value ?? 0);
            text.Append(':');
            // A fixed-size buffer is described as its element type and its count.
            var buffer = field.GetCustomAttribute<System.Runtime.CompilerServices.FixedBufferAttribute>();
            if (buffer is not null)
            {
                Describe(buffer.ElementType, text);
                text.Append('[').Append(buffer.Length).Append(']');
            }
            else Describe(field.FieldType, text);
        }

        text.Append('}');
    }

    /// <summary>
    ///     One hash of a list of entries, which both ends have processed into the same order: by
    ///     name, so two mods which registered the same messages in a different order are not
    ///     refused the link they could make.
    /// </summary>
    internal static ulong Fingerprint(System.Collections.Generic.List<Entry> entries)
    {
        var text = new StringBuilder();
        // Ordinal sorting keeps the order the same whatever culture each player runs.
        foreach (Entry entry in System.Linq.Enumerable.OrderBy(entries, e => e.Name, StringComparer.Ordinal))
            text.Append(entry.Name).Append('|').Append((int)(byte)entry.Delivery).Append('|')
                .Append(entry.Layout.ToString("x16", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        return Fnv.Hash64(text.ToString());
    }

    /// <summary>
    ///     The message the two ends exchange: the mod, each entry of its table, and any further
    ///     detail.
    /// </summary>
    internal static byte[] Write(string modId, System.Collections.Generic.List<Entry> entries, byte[] detail)
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the stream alive after the writer is disposed, which flushes it before
        // ToArray.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(modId);
            writer.Write(entries.Count);
            foreach (Entry entry in entries)
            {
                writer.Write(entry.Name);
                writer.Write((byte)entry.Delivery);
                writer.Write(entry.Layout);
            }

            // A null detail is written as length 0 and reads back as an empty array, not null.
            writer.Write(detail?.Length ?? 0);
            if (detail is not null) writer.Write(detail);
        }

        return stream.ToArray();
    }

    /// <summary>
    ///     The mod and its table, or null for a message which does not read as that and is a tampering
    ///     sender rather than a player on another version.
    /// </summary>
    internal static System.Collections.Generic.List<Entry> Read(byte[] data, out string modId, out byte[] detail)
    {
        detail = System.Array.Empty<byte>();
        modId = "";
        try
        {
            using var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
            modId = reader.ReadString();
            int count = reader.ReadInt32();
            // The count is bounded before allocating, so a forged count cannot reserve a huge
            // list.
            if (count < 0 || count > 4096) return null;
            var entries = new System.Collections.Generic.List<Entry>(count);
            for (int i = 0; i < count; i++)
                entries.Add(new Entry(reader.ReadString(), (NetDelivery)reader.ReadByte(), reader.ReadUInt64()));
            int size = reader.ReadInt32();
            // The detail cannot be longer than the whole message.
            if (size < 0 || size > data.Length) return null;
            detail = reader.ReadBytes(size);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, hence
            // this check.
            return detail.Length == size ? entries : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    ///     What differs between one end's table and the other's, in a readable form, compared entry
    ///     by entry by name.
    /// </summary>
    internal static string Differences(System.Collections.Generic.List<Entry> here, System.Collections.Generic.List<Entry> there)
    {
        var theirs = new System.Collections.Generic.Dictionary<string, Entry>(StringComparer.Ordinal);
        foreach (Entry entry in there) theirs[entry.Name] = entry;
        var reasons = new System.Collections.Generic.List<string>();
        foreach (Entry entry in System.Linq.Enumerable.OrderBy(here, e => e.Name, StringComparer.Ordinal))
        {
            if (!theirs.TryGetValue(entry.Name, out Entry other))
                reasons.Add($"message '{entry.Name}' is missing there");
            else
            {
                if (other.Delivery != entry.Delivery)
                    reasons.Add($"message '{entry.Name}' travels {entry.Delivery} here but {other.Delivery} there");
                if (other.Layout != entry.Layout)
                    reasons.Add($"message '{entry.Name}' has a different kind, field layout or version");
            }
        }

        // The second pass finds entries that only the other end has.
        var ourNames = new System.Collections.Generic.HashSet<string>(System.Linq.Enumerable.Select(here, e => e.Name), StringComparer.Ordinal);
        foreach (Entry entry in System.Linq.Enumerable.OrderBy(there, e => e.Name, StringComparer.Ordinal))
            if (!ourNames.Contains(entry.Name)) reasons.Add($"message '{entry.Name}' exists only there");
        return string.Join("; ", reasons);
    }
}
