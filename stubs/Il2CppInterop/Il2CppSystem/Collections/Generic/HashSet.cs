// Stand-in for Il2CppSystem.Collections.Generic.HashSet<T>, written from ForgeCore's callers: a game set over a
// managed one.
namespace Il2CppSystem.Collections.Generic;

public class HashSet<T> : Object
{
    private readonly System.Collections.Generic.HashSet<T> _items = new();

    public HashSet(nint pointer) : base(pointer)
    {
    }

    public HashSet() : base(0)
    {
    }

    public int Count => _items.Count;

    public bool Add(T item) => _items.Add(item);

    public bool Remove(T item) => _items.Remove(item);

    public bool Contains(T item) => _items.Contains(item);

    public void Clear() => _items.Clear();

    public System.Collections.Generic.HashSet<T>.Enumerator GetEnumerator() => _items.GetEnumerator();
}
