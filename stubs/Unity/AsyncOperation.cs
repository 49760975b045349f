// Stand-in for UnityEngine.AsyncOperation, written from ForgeCore's callers.
namespace UnityEngine;

public class AsyncOperation : Il2CppSystem.Object
{
    public AsyncOperation(nint pointer) : base(pointer)
    {
    }

    public AsyncOperation() : this(0)
    {
    }

    public bool isDone { get; internal set; }
}
