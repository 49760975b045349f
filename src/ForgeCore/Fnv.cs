/*
 * Implements 32- and 64-bit FNV-1a, which XORs a byte into the hash and then multiplies by the
 * prime. Overloads feed integers and text into a running hash, and the Hash methods start from the
 * offset basis.
 */
using System.Text;

namespace ForgeCore;

public static class Fnv
{
    public const uint Offset32 = 2166136261U;
    public const uint Prime32 = 16777619U;
    public const ulong Offset64 = 14695981039346656037UL;
    public const ulong Prime64 = 1099511628211UL;
    public static uint Mix32(uint hash, byte value) => unchecked((hash ^ value) * Prime32);
    public static ulong Mix64(ulong hash, byte value) => unchecked((hash ^ value) * Prime64);
    /// <summary>
    /// Feeds the bytes least significant first, so results do not depend on platform endianness.
    /// </summary>
    public static uint Mix32(uint hash, uint value) { for (int i = 0; i < 32; i += 8) hash = Mix32(hash, (byte)(value >> i)); return hash; }
    public static uint Mix32(uint hash, int value) => Mix32(hash, unchecked((uint)value));
    public static uint Mix32(uint hash, ulong value) { for (int i = 0; i < 64; i += 8) hash = Mix32(hash, (byte)(value >> i)); return hash; }
    public static ulong Mix64(ulong hash, ulong value) { for (int i = 0; i < 64; i += 8) hash = Mix64(hash, (byte)(value >> i)); return hash; }
    public static ulong Mix64(ulong hash, long value) => Mix64(hash, unchecked((ulong)value));

    /// <summary>
    /// Encodes one rune at a time into a four-byte stack buffer, so the text is hashed without
    /// allocating an array.
    /// </summary>
    public static uint MixUtf8(uint hash, string text)
    {
        Span<byte> bytes = stackalloc byte[4];
        foreach (Rune rune in text.EnumerateRunes())
        {
            int count = rune.EncodeToUtf8(bytes);
            for (int i = 0; i < count; i++) hash = Mix32(hash, bytes[i]);
        }
        return hash;
    }

    public static ulong MixUtf8(ulong hash, string text)
    {
        Span<byte> bytes = stackalloc byte[4];
        foreach (Rune rune in text.EnumerateRunes())
        {
            int count = rune.EncodeToUtf8(bytes);
            for (int i = 0; i < count; i++) hash = Mix64(hash, bytes[i]);
        }
        return hash;
    }

    public static uint Hash32(ReadOnlySpan<byte> bytes) { uint h = Offset32; foreach (byte b in bytes) h = Mix32(h, b); return h; }
    public static ulong Hash64(ReadOnlySpan<byte> bytes) { ulong h = Offset64; foreach (byte b in bytes) h = Mix64(h, b); return h; }
    /// <summary>
    /// An empty string returns Offset32 unchanged.
    /// </summary>
    public static uint Hash32(string text) => Hash32(Encoding.UTF8.GetBytes(text));
    public static ulong Hash64(string text) => Hash64(Encoding.UTF8.GetBytes(text));
}
