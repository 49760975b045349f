// Stand-in for the game's ES_Hibernate, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Enemies;

/// <summary>A sleeping enemy's state.</summary>
public class ES_Hibernate : Il2CppSystem.Object
{
    public ES_Hibernate(nint pointer) : base(pointer) { }
    public ES_Hibernate() : base(0) { }

    /// <summary>Whether the enemy is detecting players.</summary>
    public bool Detecting;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoStartDetection() => Detecting = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoEndDetection() => Detecting = false;

    public void DoHeartbeat(float strength, UnityEngine.Vector3 sensed)
    {
    }
}
