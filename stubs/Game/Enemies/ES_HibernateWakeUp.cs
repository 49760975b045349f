// Stand-in for the game's ES_HibernateWakeUp, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Enemies;

/// <summary>A sleeping enemy's wake-up state.</summary>
public class ES_HibernateWakeUp : Il2CppSystem.Object
{
    public ES_HibernateWakeUp(nint pointer) : base(pointer) { }
    public ES_HibernateWakeUp() : base(0) { }

    /// <summary>Whether the wake-up state was activated, with what it was activated with.</summary>
    public bool Activated;
    public float Distance;
    public float Delay;
    public bool IsPropagatedWakeup;

    /// <summary>Whether the enemy woke, with what woke it.</summary>
    public bool WokeUp;
    public bool Damaged;
    public int SourcePlayer;
    public float Damage;
    public bool HitLight;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateState(float distance, float delay, bool isPropagatedWakeup)
    {
        Activated = true;
        Distance = distance;
        Delay = delay;
        IsPropagatedWakeup = isPropagatedWakeup;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoWakeup(bool damaged, int sourcePlayer, float damage, bool hitLight)
    {
        WokeUp = true;
        Damaged = damaged;
        SourcePlayer = sourcePlayer;
        Damage = damage;
        HitLight = hitLight;
    }
}
