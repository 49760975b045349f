// Stand-in for UnityEngine.Events.UnityEvent, written from ForgeCore's callers: the code only puts fresh, empty events
// on the game's buttons, so no listener is ever added.
namespace UnityEngine.Events;

public class UnityEvent : Il2CppSystem.Object
{
    public UnityEvent(nint pointer) : base(pointer)
    {
    }

    public UnityEvent() : this(0)
    {
    }

    /// <summary>Runs the listeners added: none are.</summary>
    public void Invoke()
    {
    }
}
