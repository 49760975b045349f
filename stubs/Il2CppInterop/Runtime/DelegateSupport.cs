// Stand-in for Il2CppInterop's DelegateSupport, written from ForgeCore's callers: a managed delegate becomes a game
// delegate of the asked kind that calls it.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime;

public static class DelegateSupport
{
    public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Il2CppObjectBase
    {
        var made = (TIl2Cpp)Activator.CreateInstance(typeof(TIl2Cpp), Il2CppObjectBase.NewPointer());
        ((Il2CppSystem.Delegate)(object)made).Calls.Add(@delegate);
        return made;
    }
}
