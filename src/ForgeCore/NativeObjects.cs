using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using Il2CppSystem.Linq;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// Tells native objects apart without invoking Unity's dead-object property.
/// </summary>
public static class NativeObjects
{
    /// <summary>
    /// Keys sets and dictionaries by native pointer, so two wrappers of one native object share a
    /// key.
    /// </summary>
    public static IEqualityComparer<Il2CppObjectBase> Identity { get; } = new NativeIdentity();

    /// <summary>
    /// True once a native object's memory is gone or unallocated.
    /// </summary>
    /// <remarks>
    /// Reads UnityEngine.Object.m_CachedPtr directly instead of relying on
    /// Unity's own null check.
    /// </remarks>
    public static bool Gone([NotNullWhen(false)] this UnityEngine.Object target) =>
        target is null || target.WasCollected || target.m_CachedPtr == System.IntPtr.Zero;

    /// <inheritdoc cref="Gone(UnityEngine.Object)" />
    public static bool GoneAt(nint pointer) => pointer == System.IntPtr.Zero
        || System.Runtime.InteropServices.Marshal.ReadIntPtr(pointer, CachedPtr.Offset)
            == System.IntPtr.Zero;

    /// <summary>
    /// True when two wrappers are the same managed instance, or wrap the same
    /// native object.
    /// </summary>
    /// <remarks>
    /// Always use this instead of <c>==</c> on interop wrappers: Unity objects
    /// compare equal to null once destroyed, even while a live C# reference to
    /// them exists, so guards built on <c>==</c> pass destroyed objects straight
    /// through to native code. Reading the wrappers' internal pointer avoids
    /// that conversion the same way <see cref="Gone(UnityEngine.Object)"/> does.
    /// </remarks>
    public static bool Same(Il2CppObjectBase a, Il2CppObjectBase b) =>
        (object)a == (object)b || (a != null && b != null && a.Pointer == b.Pointer);

    /// <summary>
    /// True when the native object is a <typeparamref name="T"/>, whatever the wrapper's own type.
    /// </summary>
    public static bool Is<T>(Il2CppObjectBase obj) where T : Il2CppObjectBase =>
        obj is not null && obj.TryCast<T>() is not null;

    /// <summary>
    /// The byte offset of a native class's instance field, read from the
    /// runtime's own layout data so it keeps tracking the engine.
    /// </summary>
    /// <remarks>
    /// Throws instead of guessing when the class or the field is missing,
    /// so a miss is one specific error and never memory corruption.
    /// </remarks>
    public static int FieldOffset<T>(string name) where T : Il2CppObjectBase
    {
        // GetIl2CppField returns zero when the class has no such field; this is turned into a
        // MissingFieldException.
        var field = IL2CPP.GetIl2CppField(Il2CppClassPointerStore<T>.NativeClassPtr, name);
        if (field == System.IntPtr.Zero) throw new System.MissingFieldException(typeof(T).Name, name);
        // checked makes an offset outside int range throw instead of wrapping.
        return checked((int)IL2CPP.il2cpp_field_get_offset(field));
    }

    /// <summary>
    /// Native value storage of <typeparamref name="T"/>, zeroed.
    /// </summary>
    /// <remarks>
    /// Il2CppSystem.ValueType classes are boxed natively, so this is the box
    /// itself: write its fields with <see cref="FieldOffset{T}"/>, take its
    /// address.
    /// </remarks>
    public static nint Zeroed<T>() where T : Il2CppSystem.ValueType =>
        IL2CPP.il2cpp_object_new(Il2CppClassPointerStore<T>.NativeClassPtr);

    /// <summary>
    /// A separate class keeps the offset lookup out of NativeObjects' own initialization. A failed
    /// lookup then breaks only GoneAt, not Gone or Same.
    /// </summary>
    private static class CachedPtr
    {
        internal static readonly int Offset = FieldOffset<UnityEngine.Object>("m_CachedPtr");
    }

    private sealed class NativeIdentity : IEqualityComparer<Il2CppObjectBase>
    {
        /// <summary>
        /// Same handles nulls: two nulls are equal, and a null and a non-null are not.
        /// </summary>
        public bool Equals(Il2CppObjectBase? x, Il2CppObjectBase? y) => Same(x!, y!);

        /// <summary>
        /// Hashing the pointer keeps the hash consistent with Same for different wrappers of one
        /// object.
        /// </summary>
        public int GetHashCode(Il2CppObjectBase obj) => obj.Pointer.GetHashCode();
    }
}
