// Stand-in for Il2CppSystem.Action and Action<...>, written from ForgeCore's callers: a managed delegate converts
// to one (as Il2CppInterop's implicit conversions do), Invoke calls it, and + and - combine and remove (so += and -=
// work on the game's events).
using Il2CppInterop.Runtime;

namespace Il2CppSystem;

public class Action : MulticastDelegate
{
    public Action(nint pointer) : base(pointer)
    {
    }

    public void Invoke() => DynamicInvoke();

    public static implicit operator Action(System.Action managed) =>
        managed == null ? null : DelegateSupport.ConvertDelegate<Action>(managed);

    /// <summary>Combines and removes as the game's delegates do, so a game event takes += and -=.</summary>
    public static Action operator +(Action a, Action b) => (Action)Combine(a, b);

    public static Action operator -(Action a, Action b) => (Action)Remove(a, b);
}

public class Action<T> : MulticastDelegate
{
    public Action(nint pointer) : base(pointer)
    {
    }

    public void Invoke(T obj) => DynamicInvoke(obj);

    public static implicit operator Action<T>(System.Action<T> managed) =>
        managed == null ? null : DelegateSupport.ConvertDelegate<Action<T>>(managed);

    public static Action<T> operator +(Action<T> a, Action<T> b) => (Action<T>)Combine(a, b);

    public static Action<T> operator -(Action<T> a, Action<T> b) => (Action<T>)Remove(a, b);
}

public class Action<T1, T2> : MulticastDelegate
{
    public Action(nint pointer) : base(pointer)
    {
    }

    public void Invoke(T1 arg1, T2 arg2) => DynamicInvoke(arg1, arg2);

    public static implicit operator Action<T1, T2>(System.Action<T1, T2> managed) =>
        managed == null ? null : DelegateSupport.ConvertDelegate<Action<T1, T2>>(managed);

    public static Action<T1, T2> operator +(Action<T1, T2> a, Action<T1, T2> b) => (Action<T1, T2>)Combine(a, b);

    public static Action<T1, T2> operator -(Action<T1, T2> a, Action<T1, T2> b) => (Action<T1, T2>)Remove(a, b);
}
