/*
 * Reads a four-byte big-endian unsigned integer from a byte list at an offset.
 */
using System.Buffers.Binary;

namespace ForgeCore;

public static class Png
{
    private static uint BigEndian(IReadOnlyList<byte> value, int offset) =>
        (uint)value[offset] << 24 | (uint)value[offset + 1] << 16 | (uint)value[offset + 2] << 8 | value[offset + 3];
}
