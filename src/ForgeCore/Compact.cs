using System;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// The codecs a chunk's records are built from: a varint that spends one byte on a small value and up to
/// ten on a large one, a uniform quantizer that turns a float into whole steps and back, and a six-byte
/// rotation.
/// </summary>
public static class Compact
{
    /// <summary>The most bytes a 64-bit value can take in this format, the ceiling to reserve when sizing a read.</summary>
    public const int MaxVarBytes = (64 + 6) / 7;  // 10

    /// <summary>A rotation costs six bytes, against the sixteen of writing it as four floats.</summary>
    public const int QuaternionBytes = 6;

    /// <summary>The bits each stored quaternion component takes.</summary>
    private const int QuatBits = 15;

    /// <summary>The highest step a stored quaternion component takes; steps run from 0 to this across the range.</summary>
    private const int QuatMax = 32767;

    /// <summary>1 / sqrt(2): the largest magnitude a unit quaternion's components other than its largest can have.</summary>
    private const float QuatRange = 0.70710677f;

    /// <summary>
    /// Maps a signed value onto an unsigned one by interleaving: 0, -1, 1, -2, 2 take 0, 1, 2, 3, 4, so a
    /// small magnitude still takes one varint byte.
    /// </summary>
    public static ulong ZigZag(long value) => (ulong)((value << 1) ^ (value >> 63));

    /// <summary>
    /// Undoes ZigZag: 3 becomes -2 and 4 becomes 2.
    /// </summary>
    public static long UnZigZag(ulong value) => (long)(value >>> 1) ^ -((long)value & 1);

    /// <summary>
    /// LEB128 at the caller's current position, seven value bits a byte with the high bit set while more
    /// follow. Nine bytes carry sixty-three bits, so the tenth byte may hold only the one that is left: a
    /// larger byte there is a value over 64 bits, which <see cref="ReadVar"/> refuses.
    /// </summary>
    public static void WriteVar(byte[] buffer, ref int position, ulong value)
    {
        // Each pass emits the low seven bits with the continuation bit; 300 writes 0xAC then 0x02.
        // The buffer must have room for up to MaxVarBytes.
        while (value >= 0x80)
        {
            buffer[position++] = (byte)(value | 0x80);
            value >>= 7;
        }

        buffer[position++] = (byte)value;
    }

    public static ulong ReadVar(byte[] buffer, ref int position)
    {
        // The fixed bound on the loop is what makes an endless run of continuation bytes a FormatException.
        ulong value = 0;
        for (var shift = 0; shift < 64; shift += 7)
        {
            if (position >= buffer.Length)
            {
                throw new FormatException("A variable-length integer runs past the end of the data.");
            }

            var b = buffer[position++];
            // The tenth byte sits at shift 63 and may carry only the top bit, so any value over 1
            // there overflows 64 bits.
            if (shift == 63 && b > 1)
            {
                throw new FormatException("A variable-length integer does not fit 64 bits.");
            }

            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
            {
                return value;
            }
        }

        throw new FormatException("A variable-length integer is longer than 10 bytes.");
    }

    public static void WriteVarSigned(byte[] buffer, ref int position, long value) =>
        WriteVar(buffer, ref position, ZigZag(value));

    public static long ReadVarSigned(byte[] buffer, ref int position) => UnZigZag(ReadVar(buffer, ref position));

    /// <summary>
    /// A value as the signed difference from the one before it, so a value close to the last one takes one
    /// byte.
    /// </summary>
    public static void WriteDelta(byte[] buffer, ref int position, long previous, long current) =>
        WriteVarSigned(buffer, ref position, current - previous);

    public static long ReadDelta(byte[] buffer, ref int position, long previous) =>
        previous + ReadVarSigned(buffer, ref position);

    /// <summary>
    /// A float as a whole number of steps up from <paramref name="min"/>, rounded to nearest (ties to even),
    /// so the error is at most half a step, and clamped to <c>[0, maxSteps]</c>: a value past the limit pins
    /// to it. NaN takes the low step.
    /// </summary>
    public static int Quantize(float value, float min, float step, int maxSteps)
    {
        if (step <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(step), "A quantization step is positive.");
        }

        // MathF.Round rounds ties to even: 2.5 steps give 2, 3.5 give 4.
        var scaled = MathF.Round((value - min) / step);
        if (float.IsNaN(scaled) || scaled <= 0)
        {
            return 0;
        }

        // The clamp is applied before the cast, so a huge value cannot overflow int.
        return scaled >= maxSteps ? maxSteps : (int)scaled;
    }

    /// <summary>And the value back, by the same steps, so a round trip is the original within half a step.</summary>
    public static float Dequantize(int steps, float min, float step) => min + (steps * step);

    /// <summary>
    /// Two bytes, least significant first, at the caller's position.
    /// </summary>
    public static void WriteUInt16(byte[] buffer, ref int position, ushort value)
    {
        buffer[position++] = (byte)value;
        buffer[position++] = (byte)(value >> 8);
    }

    public static ushort ReadUInt16(byte[] buffer, ref int position)
    {
        // The writer checks no bounds and relies on the array's own index check; the reader turns
        // a short buffer into a FormatException.
        if (position + 2 > buffer.Length)
        {
            throw new FormatException("A 16-bit value runs past the end of the data.");
        }

        var value = (ushort)(buffer[position] | (buffer[position + 1] << 8));
        position += 2;
        return value;
    }

    /// <summary>
    /// The smallest-three quaternion: the index of the component largest in magnitude in two bits, then the
    /// other three, normalised, as <see cref="QuatBits"/>-bit steps across
    /// [-<see cref="QuatRange"/>, <see cref="QuatRange"/>]; six bytes in all, least significant first.
    /// </summary>
    /// <remarks>
    /// A quaternion and its negation are the same rotation, so all four components are flipped together when
    /// the largest is negative, and the dropped one is always taken as positive.
    /// </remarks>
    public static void WriteQuaternion(byte[] buffer, ref int position,
        float x, float y, float z, float w)
    {
        Span<float> comp = stackalloc float[] { x, y, z, w };
        var length = MathF.Sqrt((x * x) + (y * y) + (z * z) + (w * w));

        // Written as a negation so NaN, which fails every comparison, is refused along with zero.
        if (!(length > 0))
        {
            throw new ArgumentException("A quaternion cannot be zero or not a number.");
        }

        var dropped = 0;
        // On a tie the lower index wins, since only a strictly larger magnitude replaces it.
        for (var a = 1; a < 4; a++)
        {
            if (MathF.Abs(comp[a]) > MathF.Abs(comp[dropped]))
            {
                dropped = a;
            }
        }

        var sign = comp[dropped] < 0 ? -1f : 1f;
        var packed = (ulong)dropped;
        var shift = 2;

        for (var a = 0; a < 4; a++)
        {
            if (a == dropped)
            {
                continue;
            }

            // Normalised, and flipped so the dropped component is positive.
            var normalised = comp[a] * sign / length;
            // The step is 2 * 0.70710677 / 32767, about 0.0000432; three 15-bit fields after 2
            // index bits fill 47 of the 48 bits written.
            packed |= (ulong)Quantize(normalised, -QuatRange, 2 * QuatRange / QuatMax, QuatMax) << shift;
            shift += QuatBits;
        }

        // Only the low six bytes are written; the top 17 bits of packed are always zero.
        for (var i = 0; i < QuaternionBytes; i++)
        {
            buffer[position++] = (byte)(packed >> (8 * i));
        }
    }
}
