// Stand-in for UnityEngine.MonoBehaviour, written from ForgeCore's callers: the engine calls its private frame
// methods (Update, LateUpdate, FixedUpdate, OnDestroy) by name, as Unity does.
using System.Reflection;

namespace UnityEngine;

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour(nint pointer) : base(pointer)
    {
    }

    public MonoBehaviour() : this(0)
    {
    }

    private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

    /// <summary>Calls the behaviour's own parameterless method of this name, if it has one.</summary>
    internal void Call(string method)
    {
        MethodInfo found;
        lock (Methods)
            if (!Methods.TryGetValue((GetType(), method), out found))
                Methods[(GetType(), method)] = found = Find(GetType(), method);
        found?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    private static MethodInfo Find(Type type, string method)
    {
        for (; type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            if (type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                       BindingFlags.DeclaredOnly, Type.EmptyTypes) is { } found)
                return found;
        return null;
    }
}
