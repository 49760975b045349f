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

    public bool Contains(T item) => _items.Contains(item);
}
