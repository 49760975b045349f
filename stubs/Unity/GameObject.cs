// Stand-in for UnityEngine.GameObject, written from ForgeCore's callers: it holds its name, active flag, layer and
// components (the Transform first).
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new();
    private bool _active = true;

    public GameObject(nint pointer) : base(pointer)
    {
        Attach(new Transform(0));
    }

    public GameObject() : this("New Game Object")
    {
    }

    public GameObject(string name) : this((nint)0)
    {
        this.name = name;
    }

    public Transform transform => (Transform)Components[0];

    /// <summary>
    /// Any int is kept here, unlike Unity, which rejects a layer outside 0 to 31 with an error.
    /// </summary>
    public int layer { get; set; }

    /// <summary>
    /// Any string is accepted here, unlike Unity, which throws when the tag is not defined in the
    /// project.
    /// </summary>
    public string tag { get; set; } = "Untagged";

    public bool activeSelf => _active;

    public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Only the flag changes here, unlike Unity, which also runs OnEnable or OnDisable on the
    /// object's behaviours.
    /// </summary>
    public void SetActive(bool value) => _active = value;

    private T Attach<T>(T component) where T : Component
    {
        component.Owner = this;
        Components.Add(component);
        return component;
    }

    /// <summary>
    /// Creates T through its pointer constructor with a fresh pointer, as Il2CppInterop does. A RectTransform takes
    /// the place of the Transform, as in Unity, and a UI graphic (text included) brings its RectTransform with it, as
    /// its RequireComponent does in Unity.
    /// </summary>
    public T AddComponent<T>() where T : Component
    {
        var made = (T)Activator.CreateInstance(typeof(T), Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NewPointer());
        if (made is UI.Graphic && transform is not RectTransform)
            AddComponent<RectTransform>();
        // No Awake or OnEnable runs here, unlike Unity, which calls them when a behaviour is added
        // to an active object.
        if (made is not Transform replacing)
            return Attach(made);
        var old = transform;
        replacing.Owner = this;
        replacing.CopyPose(old);
        if (old.parent is { } parent)
        {
            int index = old.GetSiblingIndex();
            old.Detach();
            replacing.AttachTo(parent);
            replacing.SetSiblingIndex(index);
        }
        foreach (var child in old.Children.ToArray())
        {
            child.Detach();
            child.AttachTo(replacing);
        }
        Components[0] = replacing;
        old.Owner = null;
        Destroy(old);
        return made;
    }

    public T GetComponent<T>() where T : class
    {
        foreach (var c in Components)
            if (c is T t && !c.WasCollected)
                return t;
        return null;
    }

    public Il2CppArrayBase<T> GetComponents<T>() where T : class => transform.Collect<T>(false, true, false);

    public T GetComponentInChildren<T>() where T : class => GetComponentInChildren<T>(false);

    public T GetComponentInChildren<T>(bool includeInactive) where T : class =>
        transform.Collect<T>(includeInactive, false, true).FirstOrDefault();

    public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : class => GetComponentsInChildren<T>(false);

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : class =>
        transform.Collect<T>(includeInactive, false, true);

    public T GetComponentInParent<T>() where T : class => GetComponentInParent<T>(false);

    public T GetComponentInParent<T>(bool includeInactive) where T : class =>
        transform.CollectUp<T>(includeInactive).FirstOrDefault();

    public Il2CppArrayBase<T> GetComponentsInParent<T>() where T : class => GetComponentsInParent<T>(false);

    public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive) where T : class => transform.CollectUp<T>(includeInactive);

    /// <summary>The active object of this name, or at this path ("a/b") from a root.</summary>
    public static GameObject Find(string name)
    {
        string path = name.TrimStart('/');
        int slash = path.IndexOf('/');
        foreach (var o in LiveObjects())
        {
            if (o is not GameObject go || !go.activeInHierarchy)
                continue;
            if (slash < 0)
            {
                if (go.name == path)
                    return go;
            }
            else if (go.transform.parent == null && go.name == path[..slash] &&
                     go.transform.Find(path[(slash + 1)..]) is { } found && found.gameObject.activeInHierarchy)
                return found.gameObject;
        }
        return null;
    }

    internal override void Kill()
    {
        base.Kill();
        transform.Detach();
        foreach (Transform child in transform.Children.ToArray())
            child.gameObject.Kill();
        foreach (var c in Components.ToArray())
            c.Kill();
    }

    /// <summary>A copy of this object, its components and children, references within the tree pointing into the copy.</summary>
    internal GameObject CopyTree()
    {
        var map = new Dictionary<Object, Object>();
        var made = CopyInto(map);
        foreach (var copy in map.Values)
            if (copy is Component c && c is not Transform)
                Remap(c, map);
        return made;
    }

    private GameObject CopyInto(Dictionary<Object, Object> map)
    {
        var made = new GameObject(name) { layer = layer, tag = tag, hideFlags = hideFlags, _active = _active };
        map[this] = made;
        if (transform is RectTransform)
            made.AddComponent<RectTransform>();
        made.transform.CopyPose(transform);
        map[transform] = made.transform;
        foreach (var c in Components.Skip(1))
        {
            var copy = (Component)c.Copy();
            made.Attach(copy);
            map[c] = copy;
        }
        foreach (var child in transform.Children)
        {
            var childCopy = child.gameObject.CopyInto(map);
            childCopy.transform.AttachTo(made.transform);
        }
        return made;
    }

    private static void Remap(Component c, Dictionary<Object, Object> map)
    {
        for (var type = c.GetType(); type != typeof(Component); type = type.BaseType)
            foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                                                 System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
            {
                var value = field.GetValue(c);
                if (value is Object o && map.TryGetValue(o, out var to))
                    field.SetValue(c, to);
                // An array of objects, managed or the game's, gets a copy of its own that points into the tree's copy.
                else if (value is IEnumerable<Il2CppSystem.Object> items && (value is Array || value.GetType().IsGenericType
                             && value.GetType().GetGenericTypeDefinition() == typeof(Il2CppReferenceArray<>))
                         && items.Any(item => item is Object e && map.ContainsKey(e)))
                {
                    var copy = Array.CreateInstance(value is Array ? value.GetType().GetElementType() : value.GetType().GetGenericArguments()[0], items.Count());
                    var i = 0;
                    foreach (var item in items)
                        copy.SetValue(item is Object e && map.TryGetValue(e, out var toItem) ? toItem : item, i++);
                    field.SetValue(c, value is Array ? copy : Activator.CreateInstance(value.GetType(), copy));
                }
            }
    }
}
