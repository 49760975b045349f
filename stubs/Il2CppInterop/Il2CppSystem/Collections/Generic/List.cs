// Stand-in for Il2CppSystem.Collections.Generic.List<T>, written from ForgeCore's callers: a game list over a
// managed one.
namespace Il2CppSystem.Collections.Generic;

/// <summary>
/// Items live in a managed list held by each wrapper, so one made from an existing pointer starts
/// empty, unlike Il2CppInterop's, which reads the game's native list.
/// </summary>
public class List<T> : Object
{
    private readonly System.Collections.Generic.List<T> _items = new();

    public List(nint pointer) : base(pointer)
    {
    }

    public List() : base(0)
    {
    }

    public int Count => _items.Count;

    public T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public void Add(T item) => _items.Add(item);

    public bool Remove(T item) => _items.Remove(item);

    public void RemoveAt(int index) => _items.RemoveAt(index);

    public void RemoveRange(int index, int count) => _items.RemoveRange(index, count);

    public void Clear() => _items.Clear();

    public bool Contains(T item) => _items.Contains(item);

    public System.Collections.Generic.List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();
}
