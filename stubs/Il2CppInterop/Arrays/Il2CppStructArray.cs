// Stand-in for Il2CppInterop's Il2CppStructArray<T> (a game array of values), written from ForgeCore's callers. As in
// IL2CPP, the array lives in native memory at its Pointer: a 32-byte header (the length at byte 24), then the
// elements, which the code also reads and writes there directly.
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public unsafe class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
{
    private const int Header = 32;

    public Il2CppStructArray(long size) : base(Allocate(size))
    {
    }

    public Il2CppStructArray(T[] arr) : this(arr.LongLength)
    {
        arr.AsSpan().CopyTo(new Span<T>((void*)(Pointer + Header), arr.Length));
    }

    public override int Length => (int)*(long*)(Pointer + 24);

    public override T this[int index]
    {
        get => ((T*)(Pointer + Header))[Checked(index)];
        set => ((T*)(Pointer + Header))[Checked(index)] = value;
    }

    private int Checked(int index) =>
        (uint)index < (uint)Length ? index : throw new IndexOutOfRangeException($"Index {index} of {Length}");

    private static nint Allocate(long size)
    {
        var block = (nint)NativeMemory.AllocZeroed((nuint)(Header + size * sizeof(T)));
        *(long*)(block + 24) = size;
        return block;
    }

    public static implicit operator Il2CppStructArray<T>(T[] arr) => arr == null ? null : new Il2CppStructArray<T>(arr);
}
