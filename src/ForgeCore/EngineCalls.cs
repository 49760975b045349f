/*
 * Resolves a set of engine internal calls for transforms, cameras, renderers and physics raycasts
 * into unmanaged delegates once, then exposes thin wrappers that invoke them with raw object
 * pointers. Prepare must succeed before any wrapper is used, because each wrapper invokes its
 * cached delegate without a null check. All callers share the static state: the delegates, the
 * default physics scene handle and a failure message that, once set, is kept. Renderer bounds are
 * optional, so a missing bounds call shows up through HasBounds instead of failing Prepare.
 */
using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace ForgeCore;

public static class EngineCalls
{
    /// <summary>
    /// Repeat calls return early: a stored failure returns false with the same message, and an
    /// already resolved position delegate returns true, so a failed resolution is never retried.
    /// </summary>
    public static bool Prepare(out string why)
    {
        why = _failure ?? "";
        if (_failure != null) return false;
        if (_position != null) return true;
        try
        {
            // Every resolve in this block must succeed for Prepare to return true; the first one
            // that throws jumps to the outer catch and leaves the later delegates unresolved.
            _position = IL2CPP.ResolveICall<ReadVector>("UnityEngine.Transform::get_position_Injected");
            _rotation = IL2CPP.ResolveICall<ReadQuaternion>("UnityEngine.Transform::get_rotation_Injected");
            _setRotation = IL2CPP.ResolveICall<WriteQuaternion>("UnityEngine.Transform::set_rotation_Injected");
            _setPosition = IL2CPP.ResolveICall<WriteVector>("UnityEngine.Transform::set_position_Injected");
            _localPosition = IL2CPP.ResolveICall<ReadVector>("UnityEngine.Transform::get_localPosition_Injected");
            _setLocalPosition = IL2CPP.ResolveICall<WriteVector>("UnityEngine.Transform::set_localPosition_Injected");
            _localRotation = IL2CPP.ResolveICall<ReadQuaternion>("UnityEngine.Transform::get_localRotation_Injected");
            _setLocalRotation = IL2CPP.ResolveICall<WriteQuaternion>("UnityEngine.Transform::set_localRotation_Injected");
            _localToWorld = IL2CPP.ResolveICall<ReadMatrix>("UnityEngine.Transform::get_localToWorldMatrix_Injected");
            _view = IL2CPP.ResolveICall<ReadMatrix>("UnityEngine.Camera::get_worldToCameraMatrix_Injected");
            _projection = IL2CPP.ResolveICall<ReadMatrix>("UnityEngine.Camera::get_projectionMatrix_Injected");
            _pixelHeight = IL2CPP.ResolveICall<ReadInt>("UnityEngine.Camera::get_pixelHeight");
            _raycast = IL2CPP.ResolveICall<RaycastTest>("UnityEngine.PhysicsScene::Internal_RaycastTest_Injected");
            // The default physics scene is read once here and kept in _scene for every later
            // Blocked call.
            IL2CPP.ResolveICall<ReadScene>("UnityEngine.Physics::get_defaultPhysicsScene_Injected")
                .Invoke(out _scene);
            // This is set only after the scene handle was actually written, so Blocked can tell a
            // read handle from the zero default.
            _sceneRead = true;
            try
            {
                _bounds = IL2CPP.ResolveICall<ReadBounds>("UnityEngine.Renderer::get_bounds_Injected");
            }
            catch (Exception)
            {
                _bounds = null; // optional call; reported by HasBounds.
            }
            return true;
        }
        catch (Exception ex)
        {
            // Clearing _position stops the early return above from reporting success, and _failure
            // makes every later call return false with this text.
            _position = null;
            _failure = why = ex.ToString();
            return false;
        }
    }

    internal static Vector3 Position(Transform t)
    {
        return Position(t.Pointer);
    }

    internal static Quaternion Rotation(Transform t)
    {
        return Rotation(t.Pointer);
    }

    /// <summary>
    /// Precondition: Prepare has returned true; otherwise the delegate is null and the call throws
    /// NullReferenceException.
    /// </summary>
    public static Vector3 Position(IntPtr transform)
    {
        _position(transform, out var v);
        return v;
    }

    public static Quaternion Rotation(IntPtr transform)
    {
        _rotation(transform, out var q);
        return q;
    }

    public static void SetRotation(IntPtr transform, Quaternion rotation)
    {
        _setRotation(transform, ref rotation);
    }

    public static void SetPosition(IntPtr transform, Vector3 position)
    {
        _setPosition(transform, ref position);
    }

    public static void Local(IntPtr transform, out Vector3 position, out Quaternion rotation)
    {
        _localPosition(transform, out position);
        _localRotation(transform, out rotation);
    }

    public static void SetLocal(IntPtr transform, Vector3 position, Quaternion rotation)
    {
        _setLocalPosition(transform, ref position);
        _setLocalRotation(transform, ref rotation);
    }

    public static Matrix4x4 LocalToWorld(IntPtr transform)
    {
        _localToWorld(transform, out var m);
        return m;
    }

    /// <summary>
    /// Applies the upper three rows of an affine matrix to a point with no perspective divide; with
    /// identity rotation and m03 = 5, the point (1, 2, 3) maps to (6, 2, 3).
    /// </summary>
    public static Vector3 Point(in Matrix4x4 m, Vector3 v) => new()
    {
        x = m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03,
        y = m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13,
        z = m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23,
    };

    // Engine read of a renderer's world bounds.
    internal static bool Bounds(Renderer r, out Vector3 center, out Vector3 extents)
    {
        center = extents = default;
        // Without the optional bounds call this returns false and leaves both outputs at zero.
        if (_bounds == null) return false;
        _bounds(r.Pointer, out var data);
        center = data.Center;
        extents = data.Extents;
        return true;
    }

    internal static int PixelHeight(Camera camera)
    {
        return _pixelHeight(camera.Pointer);
    }

    internal static void Matrices(Camera camera, out Matrix4x4 view, out Matrix4x4 projection)
    {
        _view(camera.Pointer, out view);
        _projection(camera.Pointer, out projection);
    }

    // Engine ray test for line of sight.
    internal static bool Blocked(Vector3 from, Vector3 to, int mask)
    {
        // The ray's maximum distance is the segment length, so the test stops at the target; from
        // (0,0,0) to (3,4,0) gives length 5 and direction (0.6, 0.8, 0).
        var dx = to.x - from.x;
        var dy = to.y - from.y;
        var dz = to.z - from.z;
        var length = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        // A near-zero segment would mean dividing by almost zero, and without a scene handle there
        // is nothing to query; both cases report not blocked.
        if (length < 0.01f || !_sceneRead) return false;
        var ray = new RayData
        {
            Origin = from,
            Direction = new Vector3(dx / length, dy / length, dz / length),
        };
        return _raycast(ref _scene, ref ray, length, mask, 1); // QueryTriggerInteraction.Ignore
    }

    /// <summary>
    /// Sequential layout passes these fields to native code in their declared order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BoundsData
    {
        public Vector3 Center;
        public Vector3 Extents;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PhysicsSceneHandle
    {
        public int Handle;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RayData
    {
        public Vector3 Origin;
        public Vector3 Direction;
    }

    // Predicate results are marshalled as a single byte.

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    private delegate bool RaycastTest(
        ref PhysicsSceneHandle scene, ref RayData ray,
        float maxDistance, int layerMask, int triggers);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReadBounds(IntPtr self, out BoundsData value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ReadInt(IntPtr self);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReadMatrix(IntPtr self, out Matrix4x4 value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReadQuaternion(IntPtr self, out Quaternion value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReadScene(out PhysicsSceneHandle scene);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReadVector(IntPtr self, out Vector3 value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void WriteQuaternion(IntPtr self, ref Quaternion value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void WriteVector(IntPtr self, ref Vector3 value);

    /// <summary>
    /// Prepare fills these fields and every wrapper reads them; _bounds may stay null even after
    /// Prepare succeeds.
    /// </summary>
    private static ReadBounds? _bounds;
    private static ReadVector? _position, _localPosition;
    private static ReadQuaternion? _rotation, _localRotation;
    private static WriteQuaternion? _setRotation, _setLocalRotation;
    private static WriteVector? _setPosition, _setLocalPosition;
    private static ReadMatrix? _view, _projection, _localToWorld;
    private static ReadInt? _pixelHeight;
    private static RaycastTest? _raycast;
    private static PhysicsSceneHandle _scene;
    private static bool _sceneRead;
    private static string? _failure;

    /// <summary>
    /// Check this before relying on Bounds.
    /// </summary>
    internal static bool HasBounds => _bounds != null;
}
