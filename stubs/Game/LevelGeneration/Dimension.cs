// Stand-in for the game's Dimension, written from ForgeCore's callers.
using UnityEngine;

namespace LevelGeneration;

/// <summary>One dimension of the built level.</summary>
public class Dimension : Il2CppSystem.Object
{
    public Dimension(nint pointer) : base(pointer)
    {
    }

    public Dimension() : base(0)
    {
    }

    public eDimensionIndex DimensionIndex { get; set; }

    /// <summary>The course node at a position, in any dimension.</summary>
    public static bool TryGetCourseNodeFromPos(Vector3 pos, out AIGraph.AIG_CourseNode courseNode)
    {
        foreach (var candidate in AIGraph.AIG_CourseNode.All)
        {
            if (candidate.Bounds.Contains(pos))
            {
                courseNode = candidate;
                return true;
            }
        }

        courseNode = null;
        return false;
    }

    public LG_Grid Grid { get; set; }}
