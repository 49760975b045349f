// Stand-in for the game's LevelGeneration.LG_Zone, written from ForgeCore's callers.
namespace LevelGeneration;

public class LG_Zone : Il2CppSystem.Object
{
    public LG_Zone(nint pointer) : base(pointer) { }
    public LG_Zone() : base(0) { }

    public LG_NavInfo NavInfo = new();

    public int ID;

    public string AliasName = "";

    public eDimensionIndex DimensionIndex;

    public LG_LayerType Layer;

    public GameData.eLocalZoneIndex LocalIndex;

    public UnityEngine.Vector3 CenterPosition;

    public Il2CppSystem.Collections.Generic.List<LG_Area> m_areas = new();
}

/// <summary>How the zone is named to the players.</summary>
public class LG_NavInfo
{
    /// <summary>The zone's number, as in "ZONE 49".</summary>
    public int Number;
}
