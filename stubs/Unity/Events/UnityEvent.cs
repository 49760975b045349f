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

    private System.Action _listeners;

    public void AddListener(System.Action call) => _listeners += call;

    public void RemoveListener(System.Action call) => _listeners -= call;

    /// <summary>Runs the listeners added.</summary>
    public void Invoke() => _listeners?.Invoke();
}
