using LevelGeneration;
using UnityEngine;

namespace ForgeCore;

public static partial class Level
{
    internal static void ReadDimensions()
    {
        ulong present = 0;

        // The builder's own list of the dimensions the built level holds.
        var floor = LevelGeneration.Builder.CurrentFloor;
        // A collected floor is treated like no floor, which leaves the mask at zero.
        var dimensions = floor != null && !floor.WasCollected ? floor.m_dimensions : null;

        if (dimensions != null)
        foreach (var dimension in dimensions)
        {
            if (dimension == null || dimension.WasCollected) continue;

            int index = (int)dimension.DimensionIndex;
            // Indices outside 0 to 63 are dropped without a report.
            if (index >= 0 && index < MaxDimensions) present |= 1UL << index;
        }

        // The mask is always stamped, even when it is zero, so the previous level's dimensions
        // never carry over.
        SetDimensions(present);

        if (present == 0)
            Plugin.Logger.Error("core-built-level-lists-no-dimension-lg",
                "The built level lists no dimension (LG_Floor.m_dimensions); course node lookups find nothing in this level.");
    }

    /// <summary>A level's zone at a dimension, layer and local index, or nothing.</summary>
    public static bool TryZone(int dimension, int layer, int localIndex, out LG_Zone? zone)
    {
        zone = null;
        var floor = Builder.CurrentFloor;
        // Negative values are refused before being cast to the game's enums.
        if (floor == null || floor.WasCollected || dimension < 0 || layer < 0 || localIndex < 0) return false;

        var found = floor.TryGetZoneByLocalIndex((eDimensionIndex)dimension, (LG_LayerType)layer, (GameData.eLocalZoneIndex)localIndex, out var hit);
        if (!found || hit == null || hit.WasCollected) return false;

        zone = hit;
        return true;
    }

    /// <summary>How many areas a level's zone divides into.</summary>
    public static int AreaCount(LG_Zone zone) => zone.m_areas?.Count ?? 0;

    /// <summary>The position of the course node of one of a level's zone's areas.</summary>
    public static bool TryAreaCentre(LG_Zone zone, int index, out Vector3 centre)
    {
        centre = default;
        var areas = zone.m_areas;
        if (areas == null || index < 0 || index >= areas.Count) return false;

        // A null area or a collected course node gives false.
        var node = areas[index]?.m_courseNode;
        if (node == null || node.WasCollected) return false;

        centre = node.Position;
        return true;
    }
}
