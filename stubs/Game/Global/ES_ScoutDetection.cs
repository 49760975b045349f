// Stand-in for the game's ES_ScoutDetection, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

/// <summary>A scout's detection state.</summary>
public class ES_ScoutDetection : Il2CppSystem.Object
{
    public ES_ScoutDetection(nint pointer) : base(pointer) { }
    public ES_ScoutDetection() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CommonEnter()
    {
    }

    public ScoutAntennaDetection m_antennaDetection;

    public void SpawnAntennaDetection() => m_antennaDetection ??= new ScoutAntennaDetection();
}
