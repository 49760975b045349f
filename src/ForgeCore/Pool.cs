using System;

namespace ForgeCore;

/// <summary> A small pool of reusable objects: Take/Return, never allocating past what it is given. </summary>
/// <remarks>
/// <c>Return</c> is for items whose capacity the pool owns, <c>Discard</c> for ones leaving it for
/// good. A channel reaching for one writes <c>Pool.Create(capacity, () => new Motion())</c>.
/// </remarks>
public sealed class Pool<T> where T : class
{
    private readonly Func<T> _create;
    private readonly Action<T>? _taken;
    private readonly Action<T>? _returned;
    /// <summary>
    /// Holds returned and prewarmed items in slots 0.._freeCount-1. _freeCount &lt;= Created &lt;=
    /// Capacity always holds, so the array never overflows.
    /// </summary>
    private readonly T[] _free;
    private int _freeCount;

    internal Pool(int capacity, Func<T> create, Action<T>? taken, Action<T>? returned)
    {
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(capacity),
                "A pool holds at least one item."
            );
        }

        _create = create ?? throw new ArgumentNullException(nameof(create));
        _taken = taken;
        _returned = returned;
        _free = new T[capacity];
    }

    /// <summary>The most items the pool will build and circulate.</summary>
    public int Capacity => _free.Length;

    /// <summary>How many items the pool has built so far, out and about or returned.</summary>
    public int Created { get; private set; }

    /// <summary>How many returned items are waiting to be taken.</summary>
    public int Free => _freeCount;

    /// <summary>Builds items up front, so a channel that must not allocate while running can be warmed first.</summary>
    public void Prewarm(int count)
    {
        // Counts items already built, including ones out. Example: capacity 8 with 3 taken,
        // Prewarm(5) builds 2 more. A count of 0 or less builds none.
        count = Math.Min(count, Capacity);
        while (Created < count)
        {
            _free[_freeCount++] = Make();
        }
    }

    /// <summary>Takes a returned item, or builds one, until the creation cap is reached.</summary>
    public bool TryTake(out T item)
    {
        if (_freeCount > 0)
        {
            item = _free[--_freeCount];
            // The slot is cleared so the array holds no reference to an item that is out.
            _free[_freeCount] = null!;
        }
        else if (Created < Capacity)
        {
            item = Make();
        }
        else
        {
            item = null!;
            return false;
        }

        // The taken hook runs for reused and newly built items alike.
        _taken?.Invoke(item);
        return true;
    }

    /// <summary>Returns an item for reuse.</summary>
    public void Return(T item)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        // A free count equal to Created means every item is already back, so this return had no matching take.
        if (_freeCount >= Created)
        {
            throw new InvalidOperationException(
                "More items returned than were taken from this pool."
            );
        }

        // The hook runs before the item is stored. If the hook throws, the item is not kept.
        _returned?.Invoke(item);
        _free[_freeCount++] = item;
    }

    /// <summary>Forgets an item that is leaving the pool's hands for good, so the next TryTake may build in its place.</summary>
    public void Discard(T item)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        // Created equal to _freeCount means nothing is out, so there is nothing to discard. The
        // item itself is never examined.
        if (Created == _freeCount)
        {
            throw new InvalidOperationException(
                "More items discarded than were taken from this pool."
            );
        }

        // This frees one creation slot, so a TryTake with an empty free list may build again.
        Created--;
    }

    /// <summary>Releases everything the pool still holds.</summary>
    public void Drain(Action<T> release)
    {
        if (release is null)
        {
            throw new ArgumentNullException(nameof(release));
        }

        while (_freeCount > 0)
        {
            var item = _free[--_freeCount];
            _free[_freeCount] = null!;
            // Drained items stop counting toward the cap, so later takes may build up to Capacity
            // again. Items still out are untouched.
            Created--;
            release(item);
        }
    }

    private T Make()
    {
        // A null from the factory throws before Created grows, so a failed build uses none of the
        // cap.
        var item = _create() ?? throw new InvalidOperationException("The pool's factory returned nothing.");
        Created++;
        return item;
    }
}

/// <summary>Builds pools without the caller restating their element type.</summary>
public static class Pool
{
    /// <summary>Builds a pool over <paramref name="create"/>, capped at <paramref name="capacity"/> items.</summary>
    public static Pool<T> Create<T>(
        int capacity,
        Func<T> create,
        Action<T>? taken = null,
        Action<T>? returned = null
    )
        where T : class => new(capacity, create, taken, returned);
}
