// Stand-in for UnityEngine.Events.UnityEvent, written from ForgeCore's callers.
namespace UnityEngine.Events;

public class UnityEvent : Il2CppSystem.Object
{
    public UnityEvent(nint pointer) : base(pointer)
    {
    }

    public UnityEvent() : this(0)
    {
    }
}
