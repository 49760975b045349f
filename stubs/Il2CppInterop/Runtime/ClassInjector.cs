// Stand-in for Il2CppInterop's ClassInjector, written from its callers (BasePlugin.AddComponent): registering a
// managed class with the game runtime is recorded; an injected class's object gets a fresh pointer.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection;

public static class ClassInjector
{
    private static readonly HashSet<Type> Registered = new();

    public static void RegisterTypeInIl2Cpp<T>() where T : class
    {
        lock (Registered)
            Registered.Add(typeof(T));
    }

    public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class
    {
        lock (Registered)
            return Registered.Contains(typeof(T));
    }

    public static nint DerivedConstructorPointer<T>() => Il2CppObjectBase.NewPointer();

    public static void DerivedConstructorBody(Il2CppObjectBase objectBase)
    {
    }
}
