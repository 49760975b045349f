// Stand-in for the game's pCourseNode, written from ForgeCore's callers.

namespace AIGraph;

/// <summary>A replicated reference to a course node.</summary>
public struct pCourseNode
{
    public AIG_CourseNode Node;

    public void Set(AIG_CourseNode node) => Node = node;

    public bool TryGet(out AIG_CourseNode node)
    {
        node = Node;
        return node != null;
    }
}
