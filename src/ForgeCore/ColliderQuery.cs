using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// The engine fills a preallocated buffer and returns a count, whereas OverlapSphere()
/// allocates a fresh Il2CppReferenceArray on every call. Called every frame, that churn is
/// needless garbage, so the helpers that query per frame route through this.
///
/// It is per-call-site, not shared: two hooks in the same frame would trample one another's
/// count. It does not copy; the results stand only until the next query on the same instance.
/// </summary>
public sealed class ColliderQuery
{
	private Il2CppReferenceArray<Collider> _hits;
	private readonly bool _grow;
	private int _count;

	/// <param name="capacity">Buffer size; at least 1.</param>
	/// <param name="grow">
	/// Grow instead of truncating when a query fills the buffer. Growth reallocates, so it
	/// trades the no-alloc property for completeness; a caller that can bound its own result
	/// should leave this off.
	/// </param>
	public ColliderQuery(int capacity, bool grow = false)
	{
		// A zero-length buffer would always report Truncated, and with grow on, doubling zero
		// would loop forever.
		if (capacity <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(capacity), "A query holds at least one collider.");
		}
		_hits = new Il2CppReferenceArray<Collider>(capacity);
		_grow = grow;
	}

	/// <summary>The buffer's capacity right now (grows when <c>grow</c> is on).</summary>
	public int Capacity => _hits.Length;

	/// <summary>How many colliders the last query found.</summary>
	public int Count => _count;

	/// <summary>
	/// True when the last query's count reached the buffer's capacity — the engine fills and
	/// truncates rather than growing. A caller content with the capped list reads this and
	/// carries on rather than treating it as an error.
	/// </summary>
	public bool Truncated => _count >= _hits.Length;

	/// <summary>Result entry. Valid for indices in [0, Count).</summary>
	public Collider this[int index]
	{
		get
		{
			// The unsigned cast folds the negative and the too-large checks into one comparison,
			// since a negative index becomes a huge uint.
			if ((uint)index >= (uint)_count)
			{
				throw new ArgumentOutOfRangeException(nameof(index));
			}
			return _hits[index];
		}
	}

	/// <summary>
	/// Overlap a sphere into the buffer and return how many colliders were found.
	/// </summary>
	public int Sphere(Vector3 position, float radius, int mask, QueryTriggerInteraction triggers)
	{
		int found = Physics.OverlapSphereNonAlloc(position, radius, _hits, mask, triggers);
		// With grow on, a full buffer may mean more colliders were dropped, so the capacity
		// doubles and the query reruns until the count falls short of the capacity.
		while (_grow && found >= _hits.Length)
		{
			// Checked arithmetic throws OverflowException instead of wrapping to a negative size
			// once doubling passes int.MaxValue.
			_hits = new Il2CppReferenceArray<Collider>(checked(_hits.Length * 2));
			// Zeroing keeps the tail loop below from touching the fresh, already empty array; a
			// capacity of 4 doubles to 8, then 16.
			_count = 0;
			found = Physics.OverlapSphereNonAlloc(position, radius, _hits, mask, triggers);
		}
		// The slots past found would still hold the previous query's colliders — clear the
		// tail so Count and the entries agree.
		for (int i = found; i < _count; i++)
		{
			_hits[i] = null;
		}
		_count = found;
		return found;
	}

	/// <summary>
	/// Drop the previous query's colliders, so a query short of a full buffer doesn't leave
	/// its tail colliders pinned from the last one.
	/// </summary>
	public void Clear()
	{
		for (int i = 0; i < _count; i++)
		{
			_hits[i] = null;
		}
		_count = 0;
	}
}
