// Stand-in for UnityEngine.Behaviour, written from ForgeCore's callers.
namespace UnityEngine;

public class Behaviour : Component
{
    public Behaviour(nint pointer) : base(pointer)
    {
    }

    public Behaviour() : this(0)
    {
    }

    public bool enabled { get; set; } = true;

    public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
}
