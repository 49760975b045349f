// Stand-in for the game's LG_DisinfectionStation, written from ForgeCore's callers.

namespace LevelGeneration;

/// <summary>A disinfection station.</summary>
public class LG_DisinfectionStation : UnityEngine.MonoBehaviour
{
    public LG_DisinfectionStation(nint pointer) : base(pointer)
    {
    }

    public LG_DisinfectionStation() : base(0)
    {
    }

    public void SyncStatusChanged(eDisinfectionStationStatus oldStatus, eDisinfectionStationStatus newStatus)
    {
    }
}
