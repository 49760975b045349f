using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeVisual;

/// <summary>How a gun model is mounted on a game gun (<see cref="GunMount.Create"/>).</summary>
public sealed class GunMountOptions
{
    /// <summary>The mount's name: the model object's, and the one its messages carry.</summary>
    public string Name { get; set; } = "GunModel";

    /// <summary>The prefab is the package's own object, already in place: it is parented, not
    /// copied, and never destroyed on release.</summary>
    public bool Adopt { get; set; }

    /// <summary>Turns the model's own front onto +Z.</summary>
    public Quaternion Front { get; set; } = Quaternion.identity;

    /// <summary>Finds the model's sockets under its root.</summary>
    public Func<Transform, GunSockets> Sockets { get; set; } = static _ => new GunSockets();

    /// <summary>Grip table rows by prefab name (the mount's name for an adopted prefab).</summary>
    public Table<GunGripEntry> Grips { get; set; }

    /// <summary>Built-in sights by prefab name.</summary>
    public Table<GunSightFit> Sights { get; set; }

    /// <summary>Whether the model's own magazine shows at first.</summary>
    public bool MagazineVisible { get; set; } = true;

    /// <summary>Told what the view of the model became (its layer, whether it is in hand).</summary>
    public Action<string> Viewed { get; set; }

    /// <summary>Applies the view to the model and its magazine at a layer, in place of
    /// ForgeVisual's surfaces.</summary>
    public Action<Transform, Transform, int> ApplyView { get; set; }

    /// <summary>Told the weapon's pointer when the model is taken off it.</summary>
    public Action<nint> Released { get; set; }

    /// <summary>Bounds (holder space, unscaled) that widen the measured ones, or stand in for
    /// them when the model has no mesh.</summary>
    public Bounds? DrawnBounds { get; set; }

    /// <summary>Rows by name.</summary>
    public sealed class Table<T> where T : class
    {
        private readonly Dictionary<string, T> _rows = new(StringComparer.Ordinal);

        public T this[string name]
        {
            set => _rows[name] = value;
        }

        public bool TryGet(string name, out T value) => _rows.TryGetValue(name, out value);
    }
}
