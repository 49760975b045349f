/*
 * Two carriers for a play call: PlayRequest keeps in-process options, including an emitter of any
 * object type, while SyncedPlay holds only unmanaged fields in a fixed layout.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using NVorbis;
using SR = System.Runtime;
using System.Security.Cryptography;

namespace ForgeAudio;

internal struct PlayRequest
{
    internal float Gain, CueGain, Pitch, StartSeconds;
    internal int Variant, Dimension;
    internal bool IsSelf, FixedDimension, Prewarm;
    internal object? Emitter;
}

internal enum SyncPlace : byte { TwoD, World }

/// <summary>
/// Pack = 1 removes padding, so the struct is exactly 50 bytes: two ulongs (16), seven floats (28),
/// one int (4) and two bytes (2). Place is a byte, the same size as the byte-backed SyncPlace.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct SyncedPlay
{
    internal ulong Library, Cue;
    internal float X, Y, Z, Gain, CueGain, Pitch, StartSeconds;
    internal int Dimension;
    internal byte Variant, Place;
}
