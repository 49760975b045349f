// Stand-in for UnityEngine.Coroutine (the game keeps some in fields), written from ForgeCore's callers.
namespace UnityEngine;

public sealed class Coroutine : Il2CppSystem.Object
{
    public Coroutine(nint pointer) : base(pointer)
    {
    }

    public Coroutine() : this(0)
    {
    }
}
