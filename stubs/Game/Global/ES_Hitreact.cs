// Stand-in for the game's ES_Hitreact, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

/// <summary>An enemy's hit reaction state.</summary>
public class ES_Hitreact : Il2CppSystem.Object
{
    public ES_Hitreact(nint pointer) : base(pointer) { }
    public ES_Hitreact() : base(0) { }

    /// <summary>How many hit reactions it played.</summary>
    public int Reactions;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoHitReact() => Reactions++;

    public Enemies.pES_HitreactData Data;

    public void RecieveStateData(Enemies.pES_HitreactData data)
    {
        Data = data;
        Reactions++;
    }
}
