// Stand-in for the game's ES_Scream, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Enemies;

/// <summary>An enemy's scream state.</summary>
public class ES_Scream : Il2CppSystem.Object
{
    public ES_Scream(nint pointer) : base(pointer) { }
    public ES_Scream() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateState()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStateShouldBeActivated(pES_EnemyScreamData data)
    {
    }
}
