// Stand-in for the game's ES_HibernateWakeUp, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Enemies;

/// <summary>A sleeping enemy's wake-up state.</summary>
public class ES_HibernateWakeUp : Il2CppSystem.Object
{
    public ES_HibernateWakeUp(nint pointer) : base(pointer) { }
    public ES_HibernateWakeUp() : base(0) { }

    /// <summary>Whether the wake-up state was activated.</summary>
    public bool Activated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateState(float distance, float delay, bool isPropagatedWakeup) => Activated = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoWakeup(bool damaged, int sourcePlayer, float damage, bool hitLight)
    {
    }
}
