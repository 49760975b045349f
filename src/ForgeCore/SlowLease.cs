/*
 * A handle on one enemy's slow, tagged with an owner; checking whether it is still held,
 * refreshing it and ending it are each passed to Enemies with this instance as the key.
 */
using Agents;
using Enemies;
using UnityEngine;

namespace ForgeCore;

public sealed class SlowLease : IDisposable
{
    internal SlowLease(EnemyAgent enemy, string owner)
    {
        Enemy = enemy;
        Owner = owner;
    }

    internal int Id { get; set; }
    public EnemyAgent Enemy { get; }
    public string Owner { get; }
    public bool ReadBack { get; internal set; }
    /// <summary>This claim still belongs to the enemy.</summary>
    public bool Active => Enemies.SlowHeld(this);
    public void Refresh() => Enemies.SlowRefresh(this);
    public void Dispose() => Enemies.SlowEnd(this);
}
