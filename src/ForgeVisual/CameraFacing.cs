using System;
using System.Collections.Generic;
using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

/// <summary>Holds transforms turned toward a camera.</summary>
public static partial class CameraFacing
{
    private static Transform? _local;
    private static IDisposable? _preCull;
    private static bool _due;

    /// <summary>The rotation that turns toward <paramref name="eye"/> as <paramref name="facing"/> asks, with <paramref name="offset"/> applied after, or <see langword="null"/> when there is no direction to turn to.</summary>
    public static Quaternion? Turn(Facing facing, Vector3 at, Vector3 eye, Quaternion cameraRotation, Quaternion offset)
    {
        // Fixed copies the camera's rotation and ignores both positions.
        if (facing == Facing.Fixed) return cameraRotation * offset;
        // AwayFromCamera points along the full eye-to-object line. The other modes drop height, so
        // the object turns only about the vertical. For example, at (0,5,0) and eye (3,0,4) give
        // axis (3,0,4).
        var axis = facing == Facing.AwayFromCamera ? at - eye : new(eye.x - at.x, 0f, eye.z - at.z);
        // This limit is on the squared length, about 1e-5 units. With the eye directly above the
        // object, the axis vanishes and LookRotation would have no direction.
        if (axis.x * axis.x + axis.y * axis.y + axis.z * axis.z < 1e-10f) return null; // no direction
        return (facing == Facing.AwayFromCamera ? Quaternion.LookRotation(axis) : Quaternion.LookRotation(axis, Up)) * offset;
    }

    /// <summary>Turns <paramref name="target"/> toward the eye each frame, <paramref name="offset"/> applied after. Disposing the result stops it.</summary>
    public static IDisposable Follow(Transform target, Facing facing, Quaternion offset, Transform? camera = null)
    {
        var follower = new Follower(target, facing, offset, camera);
        Followers.Add(follower);
        // One pre-cull hook, registered on the first Follow, serves every follower.
        _preCull ??= Frame.OnPreCull("EvtaNix.ForgeCore", PreCull);
        return follower;
    }

    /// <summary>As the one above, with no offset.</summary>
    public static IDisposable Follow(Transform target, Facing facing, Transform? camera = null) => Follow(target, facing, Quaternion.identity, camera);

    internal static void NewFrame() => _due = true;

    private static void PreCull(Camera _)
    {
        // Pre-cull fires once per camera. _due, set by NewFrame, limits turning to once per frame.
        if (!_due) return;
        _due = false;
        // A failure is reported, not thrown, so the hook keeps running.
        try { TickAll(); } catch (Exception ex) { Scene.StepFailed("camera facing", ex); }
    }

    /// <summary>The local player's camera transform, cached until it is gone.</summary>
    private static Transform? LocalCamera()
    {
        if (!NativeObjects.Gone(_local)) return _local;
        var player = ForgeCore.Players.Local;
        var camera = player == null || player.WasCollected ? null : player.FPSCamera;
        return _local = camera == null || camera.WasCollected ? null : camera.transform;
    }

    private static readonly List<Follower> Followers = new();
    private static readonly Vector3 Up = new(0f, 1f, 0f);

    private sealed class Follower : IDisposable
    {
        internal readonly Transform Target;
        internal readonly Facing Facing;
        internal readonly Quaternion Offset;
        internal readonly Transform? Camera;
        internal bool Ended;

        internal Follower(Transform target, Facing facing, Quaternion offset, Transform? camera)
        {
            Target = target;
            Facing = facing;
            Offset = offset;
            Camera = camera;
        }

        /// <summary>
        /// Dispose only marks the follower as ended; it is not removed from Followers here.
        /// </summary>
        public void Dispose() => Ended = true;
    }
}
