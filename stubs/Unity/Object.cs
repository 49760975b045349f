// Stand-in for UnityEngine.Object (the engine's object base), written from ForgeCore's callers.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Object : Il2CppSystem.Object
{
    private static readonly List<Object> Live = new();

    public Object(nint pointer) : base(pointer)
    {
        lock (Live)
            Live.Add(this);
    }

    public Object() : this(0)
    {
    }

    public virtual string name { get; set; } = "";

    public HideFlags hideFlags { get; set; }

    /// <summary>The native object's address: set while the object lives, zero once it is destroyed.</summary>
    public nint m_CachedPtr => WasCollected ? 0 : Pointer;

    /// <summary>
    /// This stub derives the ID from the pointer, so every object built with a zero pointer reports
    /// 0, unlike Unity, which gives each live object its own ID.
    /// </summary>
    public int GetInstanceID() => (int)(Pointer >> 4);

    /// <summary>A destroyed object is null to the engine's comparisons.</summary>
    private static bool Alive(Object o) => o is not null && !o.WasCollected;

    public static bool operator ==(Object a, Object b)
    {
        bool aliveA = Alive(a), aliveB = Alive(b);
        if (!aliveA || !aliveB)
            return aliveA == aliveB;
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static implicit operator bool(Object exists) => Alive(exists);

    public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);

    public override int GetHashCode() => Pointer.GetHashCode();

    public override string ToString() => name + " (" + GetType().FullName + ")";

    /// <summary>A copy with its own pointer; kinds with arrays or children override it.</summary>
    internal virtual Object Copy()
    {
        var copy = (Object)MemberwiseClone();
        copy.Revive();
        return copy;
    }

    /// <summary>Marks the object dead; a GameObject takes its components and children with it.</summary>
    internal virtual void Kill()
    {
        WasCollected = true;
        lock (Live)
            Live.Remove(this);
    }

    internal static List<Object> LiveObjects()
    {
        lock (Live)
            return new List<Object>(Live);
    }

    private void Revive()
    {
        lock (Live)
            Live.Add(this);
    }

    public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, null);

    public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null);

    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        Clone(original, parent, worldPositionStays, null);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Clone(original, null, false, (position, rotation));

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
        Clone(original, parent, false, (position, rotation));

    private static T Clone<T>(T original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose)
        where T : Object
    {
        if (!Alive(original))
            throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject source = original switch
        {
            GameObject go => go,
            Component c => c.gameObject,
            _ => null,
        };
        if (source == null)
        {
            var copy = original.Copy();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }
        var made = source.CopyTree();
        made.name = source.name + "(Clone)";
        if (parent != null)
            made.transform.SetParent(parent, worldPositionStays);
        if (pose is var (position, rotation))
            made.transform.SetPositionAndRotation(position, rotation);
        if (original is GameObject)
            return made as T;
        int index = source.Components.IndexOf((Component)(object)original);
        return (T)(object)made.Components[index];
    }

    /// <summary>
    /// This stub kills the object at once, and DestroyImmediate below does the same, unlike Unity,
    /// where Destroy waits until the end of the current frame.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (Alive(obj))
            obj.Kill();
    }

    public static void DestroyImmediate(Object obj) => Destroy(obj);

    /// <summary>
    /// This stub has an empty body, unlike Unity, where the object is marked to survive scene
    /// loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target)
    {
    }

    public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
    {
        var found = new List<T>();
        foreach (var o in LiveObjects())
            if (o is T t && Findable(o))
                found.Add(t);
        return found.ToArray();
    }

    public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type) =>
        LiveObjects().Where(o => type.ManagedType.IsInstanceOfType(o) && Findable(o)).ToArray();

    /// <summary>
    /// As in Unity, the finds skip components of inactive objects and disabled behaviours, and components made with
    /// new on no game object, which the engine never sees.
    /// </summary>
    private static bool Findable(Object o) => o switch
    {
        GameObject go => go.activeInHierarchy,
        Behaviour b => b.gameObject != null && b.gameObject.activeInHierarchy && b.enabled,
        Component c => c.gameObject != null && c.gameObject.activeInHierarchy,
        _ => true,
    };
}
