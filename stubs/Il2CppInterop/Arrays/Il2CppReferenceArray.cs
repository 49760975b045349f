// Stand-in for Il2CppInterop's Il2CppReferenceArray<T> (a game array of objects), written from ForgeCore's callers:
// it holds a managed array.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
{
    private readonly T[] _items;

    public Il2CppReferenceArray(long size) : base(0) => _items = new T[size];

    public Il2CppReferenceArray(T[] arr) : base(0) => _items = (T[])arr.Clone();

    public override int Length => _items.Length;

    public override T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public static implicit operator Il2CppReferenceArray<T>(T[] arr) => arr == null ? null : new Il2CppReferenceArray<T>(arr);
}
