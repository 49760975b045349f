// Stand-in for Unity's native internal calls, written from ForgeCore's callers (EngineCalls): IL2CPP.ResolveICall
// asks Find for a call by its name; each answer is a plain function over the stand-in objects, which it finds by
// the object pointers it is given. Unknown names give null.
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public static class InternalCalls
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ReadVector(nint self, out Vector3 value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void WriteVector(nint self, ref Vector3 value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ReadQuaternion(nint self, out Quaternion value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void WriteQuaternion(nint self, ref Quaternion value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ReadMatrix(nint self, out Matrix4x4 value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int ReadInt(nint self);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ReadBounds(nint self, out Bounds value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ReadScene(out PhysicsSceneHandle scene);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public delegate bool RaycastTest(ref PhysicsSceneHandle scene, ref RayData ray, float maxDistance, int layerMask,
        int triggers);

    /// <summary>The engine's handle of a physics scene (there is one, the default).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PhysicsSceneHandle
    {
        public int Handle;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RayData
    {
        public Vector3 Origin;
        public Vector3 Direction;
    }

    // Kept in fields, so the delegates (and any native pointers made for them) stay alive.
    private static readonly ReadVector Position = (nint self, out Vector3 value) => value = At<Transform>(self).position;
    private static readonly WriteVector SetPosition = (nint self, ref Vector3 value) => At<Transform>(self).position = value;
    private static readonly ReadVector LocalPosition = (nint self, out Vector3 value) => value = At<Transform>(self).localPosition;
    private static readonly WriteVector SetLocalPosition = (nint self, ref Vector3 value) => At<Transform>(self).localPosition = value;
    private static readonly ReadQuaternion Rotation = (nint self, out Quaternion value) => value = At<Transform>(self).rotation;
    private static readonly WriteQuaternion SetRotation = (nint self, ref Quaternion value) => At<Transform>(self).rotation = value;
    private static readonly ReadQuaternion LocalRotation = (nint self, out Quaternion value) => value = At<Transform>(self).localRotation;
    private static readonly WriteQuaternion SetLocalRotation = (nint self, ref Quaternion value) => At<Transform>(self).localRotation = value;
    private static readonly ReadMatrix LocalToWorld = (nint self, out Matrix4x4 value) => value = At<Transform>(self).localToWorldMatrix;
    private static readonly ReadMatrix WorldToCamera = (nint self, out Matrix4x4 value) => value = At<Camera>(self).worldToCameraMatrix;
    private static readonly ReadMatrix Projection = (nint self, out Matrix4x4 value) => value = At<Camera>(self).projectionMatrix;
    private static readonly ReadInt PixelHeight = self => At<Camera>(self).pixelHeight;
    private static readonly ReadBounds RendererBounds = (nint self, out Bounds value) => value = At<Renderer>(self).bounds;
    /// <summary>
    /// The default scene's handle is always 1 here, where Unity hands back the engine's own handle.
    /// </summary>
    private static readonly ReadScene DefaultPhysicsScene = (out PhysicsSceneHandle scene) => scene = new PhysicsSceneHandle { Handle = 1 };
    private static readonly RaycastTest Raycast = (ref PhysicsSceneHandle scene, ref RayData ray, float maxDistance, int layerMask,
        int triggers) => Physics.RaycastTest(ray.Origin, ray.Direction, maxDistance, layerMask, (QueryTriggerInteraction)triggers);

    public static Delegate Find(string name) => name switch
    {
        "UnityEngine.Transform::get_position_Injected" => Position,
        "UnityEngine.Transform::set_position_Injected" => SetPosition,
        "UnityEngine.Transform::get_localPosition_Injected" => LocalPosition,
        "UnityEngine.Transform::set_localPosition_Injected" => SetLocalPosition,
        "UnityEngine.Transform::get_rotation_Injected" => Rotation,
        "UnityEngine.Transform::set_rotation_Injected" => SetRotation,
        "UnityEngine.Transform::get_localRotation_Injected" => LocalRotation,
        "UnityEngine.Transform::set_localRotation_Injected" => SetLocalRotation,
        "UnityEngine.Transform::get_localToWorldMatrix_Injected" => LocalToWorld,
        "UnityEngine.Camera::get_worldToCameraMatrix_Injected" => WorldToCamera,
        "UnityEngine.Camera::get_projectionMatrix_Injected" => Projection,
        "UnityEngine.Camera::get_pixelHeight" => PixelHeight,
        "UnityEngine.Renderer::get_bounds_Injected" => RendererBounds,
        "UnityEngine.Physics::get_defaultPhysicsScene_Injected" => DefaultPhysicsScene,
        "UnityEngine.PhysicsScene::Internal_RaycastTest_Injected" => Raycast,
        _ => null,
    };

    private static T At<T>(nint pointer) where T : Il2CppObjectBase => (T)Il2CppObjectBase.At(pointer);
}
