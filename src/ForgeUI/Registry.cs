using System;
using System.Collections.Generic;

namespace ForgeUI;

/// <summary>
/// Things registered under unique ids, in the order they were added. <see cref="Ordered"/> is a snapshot that a
/// walk may keep while entries are added or removed; each entry is checked with <see cref="Contains"/>.
/// </summary>
internal sealed class Registry<T> where T : class
{
    private readonly Dictionary<string, T> _byId = new(StringComparer.Ordinal);
    private readonly List<T> _order = new();
    private T[] _snapshot = Array.Empty<T>();
    private bool _changed;

    /// <summary>Registers a thing; why it was refused (a bad or taken id), or null when it was added.</summary>
    internal string Add(string id, T item)
    {
        if (item == null) return "no item was given";
        if (string.IsNullOrWhiteSpace(id)) return "the id is empty";
        if (_byId.TryGetValue(id, out var known))
            return ReferenceEquals(known, item) ? "'" + id + "' is already added" : "another one has the id '" + id + "'";
        _byId.Add(id, item);
        _order.Add(item);
        _changed = true;
        return null;
    }

    /// <summary>Takes off the very thing registered under the id; false when the id holds another one or none.</summary>
    internal bool Remove(string id, T item)
    {
        if (id == null || !_byId.TryGetValue(id, out var known) || !ReferenceEquals(known, item)) return false;
        _byId.Remove(id);
        _order.Remove(item);
        _changed = true;
        return true;
    }

    /// <summary>Whether the id holds this very thing.</summary>
    internal bool Contains(string id, T item)
        => id != null && _byId.TryGetValue(id, out var known) && ReferenceEquals(known, item);

    /// <summary>The registered things in the order they were added.</summary>
    internal IReadOnlyList<T> Ordered
    {
        get
        {
            if (_changed)
            {
                _snapshot = _order.ToArray();
                _changed = false;
            }
            return _snapshot;
        }
    }
}
