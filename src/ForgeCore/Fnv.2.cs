/*
 * Computes FNV-1a hashes in 32-bit and 64-bit widths over bytes, integers and text. Callers start
 * a hash from the offset constant and fold values in through the Mix overloads. Each Mix overload
 * reduces its value to bytes lowest first. Hash32 and Hash64 do the same fold over a whole byte
 * span. MixUtf8 encodes a string to UTF-8 one scalar at a time through Utf8At into a four-byte
 * stack buffer, so the string itself is never encoded into a new array.
 */
using System.Text;

namespace ForgeCore;

public static class Fnv
{
    public const uint Offset32 = 2166136261u;
    public const uint Prime32 = 16777619u;
    public const ulong Offset64 = 14695981039346656037UL;
    public const ulong Prime64 = 1099511628211UL;

    /// <summary>
    /// One FNV-1a step: XOR the byte in first, then multiply by the prime.
    /// </summary>
    public static uint Mix32(uint hash, byte value) => (hash ^ value) * Prime32;

    public static ulong Mix64(ulong hash, byte value) => (hash ^ value) * Prime64;

    public static uint Mix32(uint hash, uint value)
    {
        // Bytes go in lowest first, so 0x11223344 mixes 0x44, 0x33, 0x22, 0x11 whatever the
        // platform's byte order.
        for (var shift = 0; shift < 32; shift += 8)
        {
            hash = Mix32(hash, (byte)(value >> shift));
        }

        return hash;
    }

    /// <summary>
    /// Reinterprets the bits, so -1 hashes exactly like 0xFFFFFFFF.
    /// </summary>
    public static uint Mix32(uint hash, int value) => Mix32(hash, unchecked((uint)value));

    public static uint Mix32(uint hash, ulong value)
    {
        for (var shift = 0; shift < 64; shift += 8)
        {
            hash = Mix32(hash, (byte)(value >> shift));
        }

        return hash;
    }

    public static ulong Mix64(ulong hash, ulong value)
    {
        for (var shift = 0; shift < 64; shift += 8)
        {
            hash = Mix64(hash, (byte)(value >> shift));
        }

        return hash;
    }

    public static ulong Mix64(ulong hash, long value) => Mix64(hash, unchecked((ulong)value));

    public static uint MixUtf8(uint hash, string text)
    {
        // Four bytes is the longest UTF-8 sequence, and the buffer is reused for every scalar.
        Span<byte> buffer = stackalloc byte[4];
        var index = 0;
        while (index < text.Length)
        {
            var length = Utf8At(text, ref index, buffer);
            for (var i = 0; i < length; i++)
            {
                hash = Mix32(hash, buffer[i]);
            }
        }

        return hash;
    }

    /// <summary>64-bit counterpart of the same UTF-8 encoding.</summary>
    public static ulong MixUtf8(ulong hash, string text)
    {
        Span<byte> buffer = stackalloc byte[4];
        var index = 0;
        while (index < text.Length)
        {
            var length = Utf8At(text, ref index, buffer);
            for (var i = 0; i < length; i++)
            {
                hash = Mix64(hash, buffer[i]);
            }
        }

        return hash;
    }

    private static int Utf8At(string text, ref int index, Span<byte> buffer)
    {
        // Consumes one char, or two when a high and a low surrogate form a single scalar.
        var scalar = (int)text[index++];
        if (char.IsHighSurrogate((char)scalar) && index < text.Length && char.IsLowSurrogate(text[index]))
        {
            scalar = char.ConvertToUtf32((char)scalar, text[index++]);
        }
        else if (scalar is >= 0xd800 and <= 0xdfff)
        {
            scalar = 0xfffd;
        }

        if (scalar < 0x80)
        {
            buffer[0] = (byte)scalar;
            return 1;
        }

        // Example: U+00E9 gives 0xC0|3 = C3, then 0x80|0x29 = A9.
        if (scalar < 0x800)
        {
            buffer[0] = (byte)(0xc0 | scalar >> 6);
            buffer[1] = (byte)(0x80 | scalar & 0x3f);
            return 2;
        }

        if (scalar < 0x10000)
        {
            buffer[0] = (byte)(0xe0 | scalar >> 12);
            buffer[1] = (byte)(0x80 | (scalar >> 6 & 0x3f));
            buffer[2] = (byte)(0x80 | scalar & 0x3f);
            return 3;
        }

        // Only scalars from 0x10000 up reach here; U+1F600 gives F0 9F 98 80.
        buffer[0] = (byte)(0xf0 | scalar >> 18);
        buffer[1] = (byte)(0x80 | (scalar >> 12 & 0x3f));
        buffer[2] = (byte)(0x80 | (scalar >> 6 & 0x3f));
        buffer[3] = (byte)(0x80 | scalar & 0x3f);
        return 4;
    }

    public static uint Hash32(ReadOnlySpan<byte> bytes)
    {
        // Empty input returns the offset basis unchanged.
        var hash = Offset32;
        foreach (var value in bytes)
        {
            hash = Mix32(hash, value);
        }

        return hash;
    }

    public static ulong Hash64(ReadOnlySpan<byte> bytes)
    {
        var hash = Offset64;
        foreach (var value in bytes)
        {
            hash = Mix64(hash, value);
        }

        return hash;
    }

    public static uint Hash32(string text) => Hash32(Encoding.UTF8.GetBytes(text));

    public static ulong Hash64(string text) => Hash64(Encoding.UTF8.GetBytes(text));
}
