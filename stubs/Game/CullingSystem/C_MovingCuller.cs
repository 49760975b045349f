// Stand-in for the game's C_MovingCuller, written from ForgeCore's callers.
using UnityEngine;

namespace CullingSystem;

/// <summary>A culling agent that moves: it stands in a node, at a position.</summary>
public class C_MovingCuller : MonoBehaviour
{
    public C_MovingCuller(nint pointer) : base(pointer)
    {
    }

    public C_MovingCuller() : base(0)
    {
    }

    public C_Cullable Culler { get; set; }

    public bool IsShown => Culler == null || Culler.IsShown;

    public C_Node CurrentNode { get; set; }

    public void UpdatePosition(eDimensionIndex dimensionIndex, Vector3 position)
    {
        transform.position = position;
    }

    /// <summary>Takes the node of the course node at the position, when there is one.</summary>
    public void RefreshNode(eDimensionIndex dimensionIndex)
    {
        if (AIGraph.AIG_CourseNode.TryGetCourseNode(dimensionIndex, transform.position, 0f, out var node) && node.m_cullNode != null)
            CurrentNode = node.m_cullNode;
    }
}
