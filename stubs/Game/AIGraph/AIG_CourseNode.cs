// Stand-in for the game's AIG_CourseNode, written from ForgeCore's callers.
using UnityEngine;

namespace AIGraph;

/// <summary>A room of the navigation graph. The nodes of a level register in All.</summary>
public class AIG_CourseNode : Il2CppSystem.Object
{
    public AIG_CourseNode(nint pointer) : base(pointer)
    {
    }

    public AIG_CourseNode() : base(0)
    {
    }

    /// <summary>The level's nodes; a test fills it.</summary>
    public static readonly List<AIG_CourseNode> All = new();

    public eDimensionIndex DimensionIndex { get; set; }

    public Vector3 Position { get; set; }

    /// <summary>The node's extent around Position.</summary>
    public Bounds Bounds { get; set; }

    public LevelGeneration.LG_LayerType LayerType { get; set; }

    public CullingSystem.C_Node m_cullNode;

    /// <summary>The node of that dimension whose bounds, grown by sample, hold the position.</summary>
    public static bool TryGetCourseNode(eDimensionIndex dimension, Vector3 position, float sample, out AIG_CourseNode node)
    {
        foreach (var candidate in All)
        {
            if (candidate.DimensionIndex == dimension
                && Vector3.Distance(candidate.Bounds.ClosestPoint(position), position) <= sample)
            {
                node = candidate;
                return true;
            }
        }

        node = null;
        return false;
    }

    public LevelGeneration.LG_Zone m_zone;
}
