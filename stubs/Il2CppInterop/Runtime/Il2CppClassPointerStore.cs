// Stand-in for Il2CppInterop's Il2CppClassPointerStore, written from ForgeCore's callers: each class has a native
// class pointer, and the pointer leads back to the class.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime;

public static class Il2CppClassPointerStore
{
    private static readonly Dictionary<Type, nint> Pointers = new();
    private static readonly Dictionary<nint, Type> Classes = new();

    public static nint GetNativeClassPointer(Type type)
    {
        lock (Pointers)
        {
            if (!Pointers.TryGetValue(type, out var pointer))
            {
                pointer = Il2CppObjectBase.Block();
                Pointers[type] = pointer;
                Classes[pointer] = type;
            }
            return pointer;
        }
    }

    /// <summary>The class a class pointer stands for, or null.</summary>
    internal static Type ClassAt(nint pointer)
    {
        lock (Pointers)
            return Classes.TryGetValue(pointer, out var type) ? type : null;
    }
}

public static class Il2CppClassPointerStore<T>
{
    public static nint NativeClassPtr = Il2CppClassPointerStore.GetNativeClassPointer(typeof(T));
}
