/*
 * Describes a disc that slows enemies, given by its centre, radius, factor, end value, owner and
 * admission filter. It also holds the per-enemy leases, keyed by native pointer, which the Enemies
 * methods keep up to date. Disposing the zone ends it through Enemies.ZoneEnd.
 */
using Agents;
using Enemies;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// A disc that slows every enemy inside it.
/// </summary>
public sealed class SlowZoneLease : IDisposable
{
    public bool Active { get; internal set; } = true;
    internal readonly Dictionary<nint, Held> Leases = new();
    internal readonly HashSet<nint> SlowedSet = new();
    internal SlowZoneLease(Vector3 centre, float radius, float factor, float ends, string owner,
        Func<EnemyAgent, bool> admit)
    {
        Centre = centre; Radius = radius; Factor = factor; Ends = ends; Owner = owner; Admit = admit;
    }

    internal Func<EnemyAgent, bool> Admit { get; }

    public Vector3 Centre { get; }
    public float Radius { get; }
    public float Factor { get; }
    public string Owner { get; }
    public float Ends { get; }
    /// <summary>
    /// Counts SlowedSet, not Leases, so this number can differ from the number of leases held.
    /// </summary>
    public int Slowed => SlowedSet.Count;
    public int Mismatches { get; internal set; }
    internal int Pass { get; set; }
    public void Dispose() => Enemies.ZoneEnd(this);
    /// <summary>
    /// Pairs a lease with a pass number; Lease is assigned after the object is built.
    /// </summary>
    internal sealed class Held
    { internal SlowLease Lease = null!; internal int Pass; }
}
