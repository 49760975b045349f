using System;

namespace ForgeVisual;

/// <summary>
/// A fixed length history of positions, sampled on a time step.
///
/// The buffer is seeded with the start at every point: until the trail has learned otherwise, the ribbon stays where it was created.
/// </summary>
internal sealed class RibbonRing<T> where T : struct
{
    private readonly T[] _ring;
    private int _head;
    /// <summary>
    /// The time at which the head next moves on. It stays zero until Reset, so a Sample made before
    /// Reset advances at once.
    /// </summary>
    private float _next;

    /// <summary>
    /// A trail of the given number of points, sampled every given number of seconds. Two points are the smallest trail there is: one to be the tail and one standing at the position itself.
    /// </summary>
    internal RibbonRing(int points, float step)
    {
        if (points < 2)
            throw new ArgumentOutOfRangeException(nameof(points), "A ribbon has at least two points.");
        if (!(step > 0))
            throw new ArgumentOutOfRangeException(nameof(step), "The sample step must be positive.");
        _ring = new T[points];
        Step = step;
    }

    internal int Count => _ring.Length;

    internal float Step { get; }

    /// <summary>
    /// Forget every sample and seed the whole trail with the given start.
    /// </summary>
    internal void Reset(T start, float now)
    {
        for (int i = 0; i < _ring.Length; i++)
            _ring[i] = start;
        _head = 0;
        _next = now + Step;
    }

    /// <summary>
    /// Remember where the subject stands now.
    /// </summary>
    internal void Sample(T position, float now)
    {
        // Each step that has passed moves the head one slot. For example, with a 0.05 s step and
        // 0.12 s elapsed, two slots are written with the same position.
        while (now >= _next)
        {
            _head = (_head + 1) % _ring.Length;
            _ring[_head] = position;
            _next += Step;
            // A sample far in the past, such as the first one after the scene reappears, must not be paid back as a burst of them.
            if (now - _next > 0.1f)
                _next = now + Step;
        }
        // The head slot always follows the latest position, so index zero is current even between
        // steps.
        _ring[_head] = position;
    }

    /// <summary>
    /// The sample taken this many steps ago, where zero is the position itself.
    /// </summary>
    internal T this[int i] => _ring[(_head - i + _ring.Length * 2) % _ring.Length];
}
