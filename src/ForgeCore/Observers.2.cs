using System;

namespace ForgeCore;

/// <summary>An immutable listener set: notifying is reading an array.</summary>
/// <remarks>
/// A subscription copies the array, so a reader never sees it change under it.
/// </remarks>
public sealed class Observers<T> where T : class
{
    T[] _items = Array.Empty<T>();

    /// <summary>Whether anything is subscribed.</summary>
    public bool Any { get; private set; }

    /// <summary>What is subscribed, without a copy; never changes under a reader, which is the point of the scheme.</summary>
    public T[] Items => _items;

    /// <summary>Subscribes; disposing the returned subscription removes the observer.</summary>
    public IDisposable Add(T observer)
    {
        if (observer is null)
            throw new ArgumentNullException(nameof(observer));

        var old = _items;
        var items = new T[1 + old.Length];
        // A fresh array is built so a reader holding Items keeps an unchanged one.
        old.CopyTo(items);
        items[old.Length] = observer;
        _items = items;
        Any = true;
        // Disposing twice is harmless: the second removal finds nothing.
        return new Subscription(() => Remove(observer));
    }

    // An observer may remove itself while the array is being read; the reader keeps the old array.
    void Remove(T observer)
    {
        // Only the first matching entry goes, so an observer added twice needs two disposals.
        var at = Array.IndexOf(_items, observer);
        if (at < 0)
            return;

        var items = new T[_items.Length - 1];
        Array.Copy(_items, 0, items, 0, at);
        Array.Copy(_items, at + 1, items, at, items.Length - at);
        _items = items;
        Any = items.Length > 0;
    }
}
