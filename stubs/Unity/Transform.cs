// Stand-in for UnityEngine.Transform, written from ForgeCore's callers: it holds its parent, children and local
// position/rotation/scale; the world values are worked out through the parents.
namespace UnityEngine;

public class Transform : Component
{
    internal readonly List<Transform> Children = new();
    private Transform _parent;

    public Transform(nint pointer) : base(pointer)
    {
    }

    public Transform() : this(0)
    {
    }

    public Vector3 localPosition { get; set; }

    public Quaternion localRotation { get; set; } = Quaternion.identity;

    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent
    {
        get => _parent;
        set => SetParent(value);
    }

    public int childCount => Children.Count;

    public Transform GetChild(int index) => Children[index];

    public void SetParent(Transform parent) => SetParent(parent, true);

    /// <summary>
    /// This stub makes no check for a parent that is this transform or one of its descendants,
    /// unlike Unity, which refuses such a parent and logs an error.
    /// </summary>
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        Vector3 position = this.position, scale = lossyScale;
        Quaternion rotation = this.rotation;
        Detach();
        if (parent != null)
            AttachTo(parent);
        if (!worldPositionStays)
            return;
        this.position = position;
        this.rotation = rotation;
        Vector3 parentScale = _parent == null ? Vector3.one : _parent.lossyScale;
        localScale = new Vector3(Over(scale.x, parentScale.x), Over(scale.y, parentScale.y), Over(scale.z, parentScale.z));
    }

    private static float Over(float a, float b) => b == 0f ? 0f : a / b;

    internal void AttachTo(Transform parent)
    {
        _parent = parent;
        parent.Children.Add(this);
    }

    internal void Detach()
    {
        _parent?.Children.Remove(this);
        _parent = null;
    }

    internal virtual void CopyPose(Transform from)
    {
        localPosition = from.localPosition;
        localRotation = from.localRotation;
        localScale = from.localScale;
    }

    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t != null; t = t._parent)
            if (t == parent)
                return true;
        return false;
    }

    /// <summary>The descendant at this path of child names ("a/b").</summary>
    public Transform Find(string n)
    {
        Transform at = this;
        foreach (var part in n.Split('/'))
        {
            at = at.Children.FirstOrDefault(c => c.name == part);
            if (at == null)
                return null;
        }
        return at;
    }

    public Vector3 position
    {
        get => _parent == null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
        set => localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
    }

    public Quaternion rotation
    {
        get => _parent == null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

    /// <summary>
    /// This property and forward, right and up below are read-only in this stub, unlike Unity,
    /// where each also has a setter that turns the transform.
    /// </summary>
    public Vector3 eulerAngles => rotation.eulerAngles;

    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 right => rotation * Vector3.right;

    public Vector3 up => rotation * Vector3.up;

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
            return _parent == null ? local : _parent.localToWorldMatrix * local;
        }
    }

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);

    public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

    public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);

    public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

    /// <summary>
    /// A root transform always reports 0 in this stub, unlike Unity, where a root's index is its
    /// place among the scene's root objects.
    /// </summary>
    internal int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

    internal void SetSiblingIndex(int index)
    {
        // A root transform is left where it is in this stub, unlike Unity, which reorders it among
        // the scene's roots.
        if (_parent == null)
            return;
        _parent.Children.Remove(this);
        _parent.Children.Insert(Math.Clamp(index, 0, _parent.Children.Count), this);
    }

    /// <summary>The components of type T on this object (self), its descendants (down) or itself.</summary>
    internal T[] Collect<T>(bool includeInactive, bool selfOnly, bool down) where T : class
    {
        var found = new List<T>();
        void Walk(Transform t)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy)
                return;
            foreach (var c in t.gameObject.Components)
                if (c is T item && !c.WasCollected)
                    found.Add(item);
            if (!selfOnly && down)
                foreach (var child in t.Children)
                    Walk(child);
        }
        if (selfOnly)
        {
            foreach (var c in gameObject.Components)
                if (c is T item && !c.WasCollected)
                    found.Add(item);
            return found.ToArray();
        }
        Walk(this);
        return found.ToArray();
    }

    internal T[] CollectUp<T>(bool includeInactive) where T : class
    {
        var found = new List<T>();
        for (var t = this; t != null; t = t._parent)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy)
                continue;
            foreach (var c in t.gameObject.Components)
                if (c is T item && !c.WasCollected)
                    found.Add(item);
        }
        return found.ToArray();
    }
}
