// Stand-in for Il2CppSystem.Func<...>, written from ForgeCore's callers: a managed delegate converts to one, and
// Invoke calls it; + and - combine and remove (so += and -= work on the game's events).
using Il2CppInterop.Runtime;

namespace Il2CppSystem;

public class Func<TResult> : MulticastDelegate
{
    public Func(nint pointer) : base(pointer)
    {
    }

    public TResult Invoke() => (TResult)DynamicInvoke();

    public static implicit operator Func<TResult>(System.Func<TResult> managed) =>
        managed == null ? null : DelegateSupport.ConvertDelegate<Func<TResult>>(managed);

    public static Func<TResult> operator +(Func<TResult> a, Func<TResult> b) => (Func<TResult>)Combine(a, b);

    public static Func<TResult> operator -(Func<TResult> a, Func<TResult> b) => (Func<TResult>)Remove(a, b);
}

public class Func<T, TResult> : MulticastDelegate
{
    public Func(nint pointer) : base(pointer)
    {
    }

    public TResult Invoke(T arg) => (TResult)DynamicInvoke(arg);

    public static implicit operator Func<T, TResult>(System.Func<T, TResult> managed) =>
        managed == null ? null : DelegateSupport.ConvertDelegate<Func<T, TResult>>(managed);

    public static Func<T, TResult> operator +(Func<T, TResult> a, Func<T, TResult> b) => (Func<T, TResult>)Combine(a, b);

    public static Func<T, TResult> operator -(Func<T, TResult> a, Func<T, TResult> b) => (Func<T, TResult>)Remove(a, b);
}
