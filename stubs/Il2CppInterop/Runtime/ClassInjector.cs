// Stand-in for Il2CppInterop's ClassInjector, written from its callers (BasePlugin.AddComponent): registering a
// managed class with the game runtime is recorded.
namespace Il2CppInterop.Runtime.Injection;

public static class ClassInjector
{
    private static readonly HashSet<Type> Registered = new();

    public static void RegisterTypeInIl2Cpp<T>() where T : class
    {
        lock (Registered)
            Registered.Add(typeof(T));
    }
}
