// Stand-in for the game's LG_Floor, written from ForgeCore's callers.

namespace LevelGeneration;

/// <summary>The built level: its dimensions and zones.</summary>
public class LG_Floor : Il2CppSystem.Object
{
    public LG_Floor(nint pointer) : base(pointer)
    {
    }

    public LG_Floor() : base(0)
    {
    }

    public Il2CppSystem.Collections.Generic.List<Dimension> m_dimensions = new();

    public Il2CppSystem.Collections.Generic.List<LG_Zone> allZones = new();

    public bool GetDimension(eDimensionIndex dimensionIndex, out Dimension dimension)
    {
        dimension = null;
        for (var i = 0; i < m_dimensions.Count; i++)
        {
            if (m_dimensions[i] != null && m_dimensions[i].DimensionIndex == dimensionIndex)
            {
                dimension = m_dimensions[i];
                return true;
            }
        }

        return false;
    }

    public bool TryGetZoneByLocalIndex(eDimensionIndex dimensionIndex, LG_LayerType layerType, GameData.eLocalZoneIndex localIndex, out LG_Zone zone)
    {
        zone = null;
        for (var i = 0; i < allZones.Count; i++)
        {
            var candidate = allZones[i];
            if (candidate != null && candidate.DimensionIndex == dimensionIndex && candidate.Layer == layerType && candidate.LocalIndex == localIndex)
            {
                zone = candidate;
                return true;
            }
        }

        return false;
    }
}
