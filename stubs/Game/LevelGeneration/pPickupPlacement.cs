// Stand-in for the game's pPickupPlacement, written from ForgeCore's callers.
namespace LevelGeneration;

/// <summary>Where a pickup lies.</summary>
public struct pPickupPlacement
{
    public UnityEngine.Vector3 position;

    public bool droppedOnFloor;

    public AIGraph.pCourseNode node;
}
