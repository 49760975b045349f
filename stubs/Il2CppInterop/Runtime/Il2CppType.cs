// Stand-in for Il2CppInterop's Il2CppType, written from ForgeCore's callers: the game-side Type of a class.
namespace Il2CppInterop.Runtime;

public static class Il2CppType
{
    public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.Of(typeof(T));
}
