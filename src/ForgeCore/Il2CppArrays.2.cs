using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ForgeCore;

/// <summary>
/// Elementwise copying between game and managed arrays.
/// </summary>
public static class Il2CppArrays
{
    /// <summary>
    /// Copies a game array into a managed one.
    /// The elements follow the array header, so the copy is a single block copy
    /// (no per-element accessor call).
    /// </summary>
    public static unsafe T[] ToManaged<T>(Il2CppStructArray<T> source) where T : unmanaged
    {
        int count = source.Length;
        var array = new T[count];
        if (count > 0)
        {
            // The elements start after a header of four pointer-sized words; on 64-bit that is 4 ×
            // 8 = 32 bytes past the pointer.
            var span = new ReadOnlySpan<T>((void*)IntPtr.Add(source.Pointer, 4 * IntPtr.Size), count);
            span.CopyTo(array);
        }
        return array;
    }

    public static unsafe Il2CppStructArray<T> ToGame<T>(T[] source) where T : unmanaged
    {
        var array = new Il2CppStructArray<T>(source.Length);
        if (source.Length != 0)
        {
            var span = source.AsSpan();
            // Writes into the new game array past the same four-word header; an empty source skips
            // the copy.
            span.CopyTo(new Span<T>((void*)IntPtr.Add(array.Pointer, 4 * IntPtr.Size), source.Length));
        }
        return array;
    }
}
