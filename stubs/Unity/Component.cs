// Stand-in for UnityEngine.Component, written from ForgeCore's callers.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Component : Object
{
    internal GameObject Owner;

    public Component(nint pointer) : base(pointer)
    {
    }

    public Component() : this(0)
    {
    }

    public GameObject gameObject => Owner;

    public Transform transform => Owner?.transform;

    public override string name
    {
        get => Owner?.name ?? base.name;
        set
        {
            if (Owner != null)
                Owner.name = value;
            else
                base.name = value;
        }
    }

    public T GetComponent<T>() where T : class => Owner.GetComponent<T>();

    public Il2CppArrayBase<T> GetComponents<T>() where T : class => Owner.GetComponents<T>();

    public T GetComponentInChildren<T>() where T : class => Owner.GetComponentInChildren<T>();

    public T GetComponentInChildren<T>(bool includeInactive) where T : class => Owner.GetComponentInChildren<T>(includeInactive);

    public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : class => Owner.GetComponentsInChildren<T>();

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : class => Owner.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInParent<T>() where T : class => Owner.GetComponentInParent<T>();

    public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive) where T : class => Owner.GetComponentsInParent<T>(includeInactive);

    /// <summary>Fills results (cleared first) with the components found, nearest first.</summary>
    public void GetComponentsInParent<T>(bool includeInactive, Il2CppSystem.Collections.Generic.List<T> results) where T : class
    {
        results.Clear();
        foreach (var found in Owner.GetComponentsInParent<T>(includeInactive))
            results.Add(found);
    }

    internal override void Kill()
    {
        // As in Unity, a Transform goes only with its GameObject.
        if (this is Transform && Owner is { WasCollected: false })
            return;
        // OnDestroy runs here whether or not the object was ever active, unlike Unity, which calls
        // it only on behaviours whose object has been active.
        if (this is MonoBehaviour behaviour && !WasCollected)
            behaviour.Call("OnDestroy");
        base.Kill();
        if (Owner is { WasCollected: false })
            Owner.Components.Remove(this);
    }
}
