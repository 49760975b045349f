using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// A slow held on one enemy. Active, Refresh and Dispose all go through Enemies with this lease.
/// </summary>
public sealed class SlowLease : IDisposable
{
    internal SlowLease(global::Enemies.EnemyAgent enemy, string owner)
    {
        Enemy = enemy;
        Owner = owner;
    }

    public global::Enemies.EnemyAgent Enemy { get; }
    public string Owner { get; }
    internal int Id { get; set; }

    public bool ReadBack { get; internal set; }

    public bool Active => Enemies.SlowHeld(this);

    public void Refresh() => Enemies.SlowRefresh(this);

    public void Dispose() => Enemies.SlowEnd(this);
}

/// <summary>Every enemy inside a radius, for the duration.</summary>
public sealed class SlowZoneLease : IDisposable
{
    /// <summary>False once ended.</summary>
    public bool Active { get; internal set; } = true;
    /// <summary>
    /// The per-enemy leases the zone holds, keyed by enemy native pointer. Slowed counts SlowedSet,
    /// not these.
    /// </summary>
    internal readonly Dictionary<nint, Held> Leases = new();
    internal readonly HashSet<nint> SlowedSet = new();

    /// <summary>
    /// Centre, radius, factor and end time are stored as given, and none of them changes
    /// afterwards.
    /// </summary>
    internal SlowZoneLease(Vector3 centre, float radius, float factor, float ends,
        string owner, Func<global::Enemies.EnemyAgent, bool> admit)
    {
        Centre = centre;
        Radius = radius;
        Factor = factor;
        Ends = ends;
        Owner = owner;
        Admit = admit;
    }

    internal Func<global::Enemies.EnemyAgent, bool> Admit { get; }
    public Vector3 Centre { get; }
    public float Radius { get; }
    public float Factor { get; }
    public string Owner { get; }

    /// <summary>The world time the zone dissolves at.</summary>
    public float Ends { get; }

    public int Slowed => SlowedSet.Count;
    public int Mismatches { get; internal set; }

    /// <summary>The sweep generation the membership was last confirmed fresh in.</summary>
    internal int Pass { get; set; }

    /// <summary>
    /// Ends the zone through Enemies; Active turns false once it has ended.
    /// </summary>
    public void Dispose() => Enemies.ZoneEnd(this);

    internal sealed class Held
    {
        internal SlowLease Lease;
        /// <summary>The sweep generation this enemy was last walked clean in.</summary>
        internal int Pass;
    }
}
