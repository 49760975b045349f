// Stand-in for Il2CppSystem.Collections.Generic.Dictionary<TKey, TValue>, written from ForgeCore's callers: a game
// dictionary over a managed one.
namespace Il2CppSystem.Collections.Generic;

/// <summary>
/// Keeps its entries in a managed dictionary, so one made over a pointer starts empty;
/// Il2CppInterop's reads that native dictionary.
/// </summary>
public class Dictionary<TKey, TValue> : Object
{
    private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

    public Dictionary(nint pointer) : base(pointer)
    {
    }

    public Dictionary() : base(0)
    {
    }

    public TValue this[TKey key]
    {
        get => _items[key];
        set => _items[key] = value;
    }

    public void Add(TKey key, TValue value) => _items.Add(key, value);

    public bool ContainsKey(TKey key) => _items.ContainsKey(key);

    public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);

    public bool Remove(TKey key) => _items.Remove(key);

    public void Clear() => _items.Clear();

    public System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator GetEnumerator() => _items.GetEnumerator();

    /// <summary>The values, in the dictionary's order.</summary>
    public System.Collections.Generic.Dictionary<TKey, TValue>.ValueCollection Values => _items.Values;
}
