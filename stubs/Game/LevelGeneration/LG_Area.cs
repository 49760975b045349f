// Stand-in for the game's LG_Area, written from ForgeCore's callers.
using UnityEngine;

namespace LevelGeneration;

/// <summary>One area of a zone.</summary>
public class LG_Area : Il2CppSystem.Object
{
    public LG_Area(nint pointer) : base(pointer)
    {
    }

    public LG_Area() : base(0)
    {
    }

    public string m_geoArea = "";

    public LG_Geomorph m_geomorph;

    public LG_AreaSize m_size;

    public Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object> m_gates = new();

    public Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object> m_enemySpawnPoints = new();

    public AIGraph.AIG_CourseNode m_courseNode;

    public Vector3 Position { get; set; }
}
