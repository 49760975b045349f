/*
 * Copies element data between managed arrays and game IL2CPP arrays by writing into the native
 * memory behind each game array's Pointer, past a header of four pointer-sized words. Struct
 * arrays move as raw bytes; reference arrays go element by element through Store.
 */
using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ForgeCore
{
    public static partial class Il2CppArrays
    {
        public static unsafe T[] ToManaged<T>(Il2CppStructArray<T> source) where T : unmanaged
        {
            var length = source.Length;
            var result = new T[length];
            if (length > 0)
            {
                // Elements start 4 * IntPtr.Size bytes past the pointer, 32 bytes in a 64-bit
                // process; an empty array skips this and returns empty.
                var elements = new ReadOnlySpan<T>((void*)(source.Pointer + 4 * IntPtr.Size), length);
                elements.CopyTo(result);
            }
            return result;
        }

        public static unsafe Il2CppStructArray<T> ToGame<T>(T[] source) where T : unmanaged
        {
            var result = new Il2CppStructArray<T>(source.Length);
            if (source.Length > 0)
            {
                var from = source.AsSpan();
                // The span is sized in bytes, length times sizeof(T), because the copy is
                // byte-wise.
                var to = new Span<byte>((void*)(result.Pointer + 4 * IntPtr.Size), source.Length * sizeof(T));
                MemoryMarshal.AsBytes(from).CopyTo(to);
            }
            return result;
        }

        public static unsafe void Overwrite<T, S>(Il2CppStructArray<T> target, S[] source)
            where T : unmanaged where S : unmanaged
        {
            var bytes = MemoryMarshal.AsBytes(source.AsSpan());
            // Only total byte size must match, so element types may differ. Example: four ints (16
            // bytes) accept two longs; three ints fail.
            if (bytes.Length != target.Length * sizeof(T))
                throw new ArgumentException($"{bytes.Length} bytes do not fill {target.Length} elements of {sizeof(T)} bytes");
            var destination = new Span<byte>((void*)(target.Pointer + 4 * IntPtr.Size), bytes.Length);
            bytes.CopyTo(destination);
        }

        public static Il2CppReferenceArray<T> ToGameReferences<T>(T[] source)
            where T : Il2CppObjectBase
        {
            var result = new Il2CppReferenceArray<T>(source.Length);
            // Each element goes through the wrapper's indexer, not a memory copy.
            for (var index = 0; index < source.Length; index++)
                Store(result, index, source[index]);
            return result;
        }

        /// <summary>Writes one element of a game reference array.</summary>
        public static void Store<T>(Il2CppReferenceArray<T> array, int index, T value)
            where T : Il2CppObjectBase
            => array[index] = value;

        /// <summary>
        /// Sets a texture's pixels from a managed array, bottom row first. The caller applies them.
        /// </summary>
        public static void Upload(UnityEngine.Texture2D texture, UnityEngine.Color32[] pixels)
            => texture.SetPixels32(ToGame(pixels));
    }
}
