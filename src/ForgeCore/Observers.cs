using System;

namespace ForgeCore;

/// <summary>
/// Event listeners, held so firing one costs nothing when there are none.
///
/// The listeners are kept as one array, replaced wholesale whenever one is added or removed, so
/// firing them allocates nothing and is a bounds check against a length that is usually zero.
/// A listener is removed by disposing the <see cref="Subscription"/> its addition returned.
/// </summary>
internal sealed class Observers<T> where T : class
{
    private T[] _items = Array.Empty<T>();

    /// <summary>Whether anything is listening. A publisher may produce an event's payload only when this holds.</summary>
    public bool Any { get; private set; }

    /// <summary>The listeners, for the publisher's own loop.</summary>
    public T[] Items => _items;

    public IDisposable Add(T observer)
    {
        if (observer is null)
        {
            throw new ArgumentNullException(nameof(observer));
        }

        // Copy-on-write: a publisher that already took Items keeps its old array, and the new
        // listener is first reached on the next fire.
        var next = new T[_items.Length + 1];
        Array.Copy(_items, next, _items.Length);
        next[^1] = observer;
        _items = next;
        Any = true;

        // A second dispose finds nothing and returns. An observer added twice loses one occurrence
        // per dispose.
        return new Subscription(() => Remove(observer));
    }

    private void Remove(T observer)
    {
        // IndexOf finds the first occurrence by the array's default equality.
        var i = Array.IndexOf(_items, observer);
        if (i < 0)
        {
            return;
        }

        // A new array, not a hole left in the old one: the one a publisher reads while holding it
        // then still names listeners only.
        var next = new T[_items.Length - 1];
        Array.Copy(_items, 0, next, 0, i);
        Array.Copy(_items, i + 1, next, i, next.Length - i);
        _items = next;
        Any = next.Length > 0;
    }
}
