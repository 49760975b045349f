// Stand-in for the game's ES_Hitreact, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

/// <summary>An enemy's hit reaction state.</summary>
public class ES_Hitreact : Il2CppSystem.Object
{
    public ES_Hitreact(nint pointer) : base(pointer) { }
    public ES_Hitreact() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoHitReact()
    {
    }

    public void RecieveStateData(Enemies.pES_HitreactData data)
    {
    }
}
