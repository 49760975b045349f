// Stand-in for the game's IDamageable, written from ForgeCore's callers.
using Agents;
using UnityEngine;

/// <summary>
/// What can take damage. Il2CppInterop gives the game's interfaces as classes, so the stand-in is a
/// component class that the damage receivers derive.
/// </summary>
public abstract class IDamageable : MonoBehaviour
{
    public IDamageable(nint pointer) : base(pointer)
    {
    }

    public IDamageable() : base(0)
    {
    }

    public abstract Agent GetBaseAgent();

    public abstract IDamageable GetBaseDamagable();
}
