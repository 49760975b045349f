// Stand-in for Il2CppSystem.Delegate and MulticastDelegate, written from ForgeCore's callers: a game delegate holds
// the managed delegates it calls, in order; Combine and Remove make a new one of the same kind.
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Il2CppSystem;

public class Delegate : Object
{
    /// <summary>The managed delegates called, in order (one for a converted delegate, more once combined).</summary>
    internal readonly List<System.Delegate> Calls = new();

    public Delegate(nint pointer) : base(pointer)
    {
    }

    public static Delegate Combine(Delegate a, Delegate b)
    {
        if (a == null)
            return b;
        if (b == null)
            return a;
        var made = Made(a);
        made.Calls.AddRange(a.Calls);
        made.Calls.AddRange(b.Calls);
        return made;
    }

    /// <summary>Takes the last run of value's calls out of source; null when nothing is left.</summary>
    public static Delegate Remove(Delegate source, Delegate value)
    {
        if (source == null || value == null || value.Calls.Count == 0)
            return source;
        for (var start = source.Calls.Count - value.Calls.Count; start >= 0; start--)
        {
            if (!source.Calls.Skip(start).Take(value.Calls.Count).SequenceEqual(value.Calls))
                continue;
            if (source.Calls.Count == value.Calls.Count)
                return null;
            var made = Made(source);
            made.Calls.AddRange(source.Calls);
            made.Calls.RemoveRange(start, value.Calls.Count);
            return made;
        }
        return source;
    }

    /// <summary>Calls each held delegate in order and returns the last result.</summary>
    public object DynamicInvoke(params object[] args)
    {
        object result = null;
        foreach (var call in Calls.ToArray())
        {
            try
            {
                result = call.DynamicInvoke(args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
        return result;
    }

    private static Delegate Made(Delegate kind) =>
        (Delegate)Activator.CreateInstance(kind.GetType(), Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NewPointer());
}

public class MulticastDelegate : Delegate
{
    public MulticastDelegate(nint pointer) : base(pointer)
    {
    }
}
