using System;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// Where a held gun's raised muzzle sits relative to the eyes, and conversion between world
/// offsets and a yaw-relative frame.
/// </summary>
public static class GunPose
{
    /// <summary>
    /// The raised muzzle's offset from the eyes, as amounts along the right, up and forward axes.
    /// </summary>
    public static readonly Vector3 RaisedMuzzleOffset = new(0.08f, -0.08f, 0.6f);

    /// <summary>Where the raised muzzle lands, given where the eyes are and which way they face.</summary>
    public static Vector3 RaisedMuzzle(Vector3 position, Vector3 right, Vector3 up, Vector3 forward) =>
        position + right * RaisedMuzzleOffset.x + up * RaisedMuzzleOffset.y + forward * RaisedMuzzleOffset.z;

    /// <summary>Re-expresses a world-space offset in the frame <see cref="FromYawFrame"/> inverts.</summary>
    public static Vector3 ToYawFrame(Vector3 offset, Vector3 facing)
    {
        Axes(facing, out var right, out var forward);
        return new Vector3(Vector3.Dot(offset, right), offset.y, Vector3.Dot(offset, forward));
    }

    /// <summary>Takes a yaw-relative local offset back to world space. The two functions are mutually inverse.</summary>
    public static Vector3 FromYawFrame(Vector3 local, Vector3 facing)
    {
        Axes(facing, out var right, out var forward);
        return right * local.x + new Vector3(0f, local.y, 0f) + forward * local.z;
    }

    private static void Axes(Vector3 facing, out Vector3 right, out Vector3 forward)
    {
        // Pitch is dropped by flattening the facing. Facing nearly straight up or down has no
        // usable horizontal part, so it falls back to +z.
        var flat = new Vector3(facing.x, 0f, facing.z);
        var magnitude = MathF.Sqrt((flat.x * flat.x) + (flat.z * flat.z));
        forward = magnitude < 0.001f
            ? new Vector3(0f, 0f, 1f)
            : new Vector3(flat.x / magnitude, 0f, flat.z / magnitude);
        // The right axis is forward turned 90° about the vertical. Forward (0,0,1) gives right
        // (1,0,0).
        right = new Vector3(forward.z, 0f, -forward.x);
    }
}
